// Stand-in for the UK e-catch communication web service (a server that can't be had here):
// SOAP 1.2 with WS-Addressing over HTTPS on 127.0.0.1, requiring a client certificate signed by
// the test CA that make-certs.sh creates. SendRequest keeps each request and answers "" (or an
// error text for a request without vessel or request id); GetResponse hands each kept request's
// response to its vessel once.
//   ECatchService PORT CERTFOLDER
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using Microsoft.AspNetCore.Server.Kestrel.Https;

XNamespace soap = "http://www.w3.org/2003/05/soap-envelope";
XNamespace wsa = "http://www.w3.org/2005/08/addressing";
XNamespace service = "http://commservice.e-catch.eu/";
XNamespace bo = "http://schemas.datacontract.org/2004/07/ECatch.Communication.BO";
XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
const string actions = "http://commservice.e-catch.eu/IeCatchCommService/";

int port = int.Parse(args[0]);
string certs = args[1];
X509Certificate2 ca = X509CertificateLoader.LoadCertificateFromFile(Path.Combine(certs, "ca.crt"));
X509Certificate2 server = X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(certs, "server.p12"), "ecatch");

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(System.Net.IPAddress.Loopback, port, listen => listen.UseHttps(https =>
{
    https.ServerCertificate = server;
    https.ClientCertificateMode = ClientCertificateMode.RequireCertificate;
    https.ClientCertificateValidation = (certificate, chain, errors) =>
    {
        using X509Chain own = new X509Chain();
        own.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        own.ChainPolicy.CustomTrustStore.Add(ca);
        own.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return own.Build(certificate);
    };
})));
var app = builder.Build();

// Requests kept per vessel, in arrival order, until GetResponse hands them out.
var kept = new ConcurrentDictionary<string, ConcurrentQueue<string>>();

app.MapPost("/{**path}", async context =>
{
    XDocument request = await XDocument.LoadAsync(context.Request.Body, LoadOptions.None, context.RequestAborted);
    string action = (string)request.Root.Element(soap + "Header")?.Element(wsa + "Action");
    XElement operation = request.Root.Element(soap + "Body")?.Elements().FirstOrDefault();
    XElement result;
    if (action == actions + "SendRequest" && operation != null)
    {
        XElement body = operation.Element(service + "request");
        string vessel = (string)body?.Element(bo + "VesselID");
        string requestId = (string)body?.Element(bo + "RequestID");
        string answer = string.Empty;
        if (string.IsNullOrEmpty(vessel))
            answer = "Request refused: no vessel id.";
        else if (string.IsNullOrEmpty(requestId))
            answer = "Request refused: no request id.";
        else
            kept.GetOrAdd(vessel, v => new ConcurrentQueue<string>()).Enqueue(requestId);
        result = new XElement(service + "SendRequestResult", answer);
    }
    else if (action == actions + "GetResponse" && operation != null)
    {
        string vessel = (string)operation.Element(service + "vesselID") ?? string.Empty;
        result = new XElement(service + "GetResponseResult", new XAttribute(XNamespace.Xmlns + "a", bo.NamespaceName));
        if (kept.TryGetValue(vessel, out var queue))
        {
            while (queue.TryDequeue(out string requestId))
                result.Add(new XElement(bo + "AuthorityResponse",
                    new XElement(bo + "Error", new XAttribute(xsi + "nil", true)),
                    new XElement(bo + "ResponseContent", $"<AuthorityResponse RequestID=\"{requestId}\">Accepted</AuthorityResponse>")));
        }
    }
    else
    {
        context.Response.StatusCode = 400;
        return;
    }

    string messageId = (string)request.Root.Element(soap + "Header")?.Element(wsa + "MessageID");
    XDocument response = new XDocument(new XElement(soap + "Envelope",
        new XAttribute(XNamespace.Xmlns + "s", soap.NamespaceName), new XAttribute(XNamespace.Xmlns + "wsa", wsa.NamespaceName),
        new XAttribute(XNamespace.Xmlns + "i", xsi.NamespaceName),
        new XElement(soap + "Header",
            new XElement(wsa + "Action", new XAttribute(soap + "mustUnderstand", 1), action + "Response"),
            messageId == null ? null : new XElement(wsa + "RelatesTo", messageId)),
        new XElement(soap + "Body", new XElement(service + operation.Name.LocalName + "Response", result))));
    context.Response.ContentType = "application/soap+xml; charset=utf-8";
    await context.Response.WriteAsync(response.ToString(SaveOptions.DisableFormatting));
});

app.Run();
