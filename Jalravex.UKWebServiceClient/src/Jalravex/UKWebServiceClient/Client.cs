/*
 * Sends vessel files to a WCF service and fetches authority replies from it, through a COM-visible
 * Client object. Each call builds a new client over HTTPS, authenticated by a certificate from the
 * machine store, then opens it, makes one service call and closes it. Exceptions from these calls
 * are caught, and their messages go into a bounded text buffer that GetLogging drains. Replies
 * fetched by ReceiveFile are queued in the instance and handed out one per call, so reuse one
 * Client to collect them all.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;

namespace Jalravex.UKWebServiceClient
{
    /// <summary>
    /// ClassInterfaceType.None exposes no generated class interface, so COM callers reach these
    /// methods only through IClient.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("717899E7-83FC-4AB1-8835-662349C0EEC6")]
    [ComVisible(true)]
    public class Client : IClient
    {
        private const int MAX_LOG_SIZE = 2000;
        /// <summary>
        /// Log entries are joined with no separator, and the buffer is trimmed by AppendLogging.
        /// </summary>
        StringBuilder logging = new StringBuilder();

        /// <summary>
        /// Holds replies already fetched but not yet returned; the oldest is at index 0.
        /// </summary>
        private List<ECatch.Communication.BO.AuthorityResponse>responses = new List<ECatch.Communication.BO.AuthorityResponse>();

        public Client()
        {
            // ServicePointManager is process-wide, so this check applies to every HTTPS connection
            // in the process, and each new Client adds another delegate.
            ServicePointManager.ServerCertificateValidationCallback += delegate(object se, X509Certificate cert, X509Chain chain, SslPolicyErrors sslerror) {
                return sslerror == SslPolicyErrors.None;
            };
        }

        public string GetLogging()
        {
            string result = logging.ToString();
            // Clears exactly what was returned, so each log entry is read once.
            logging.Remove(0, result.Length);
            return result;
        }

        public bool SendFile(string url, string vesselCode, string subject, string requestID, string fileContent)
        {
            IeCatchCommServiceClient client = null;
            try
            {
                bool useWS2 = true;
                if (useWS2)
                {
                    var binding = new WSHttpBinding();
                    binding.Name = "TransportSecurity";
                    // Transport mode means HTTPS, with the client proving itself by certificate
                    // rather than by message-level security.
                    binding.Security.Mode = SecurityMode.Transport;
                    binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Certificate;

                    var endpoint = new EndpointAddress(url);
                    client = new IeCatchCommServiceClient(binding, endpoint);
                    // Looks up the certificate in the LocalMachine Personal store by subject name.
                    client.ClientCredentials.ClientCertificate.SetCertificate(System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine, System.Security.Cryptography.X509Certificates.StoreName.My,
                                   System.Security.Cryptography.X509Certificates.X509FindType.FindBySubjectName, "ClientByECatchCertificateCA");
                }
                else
                {
                    var binding = new BasicHttpBinding();

                    var endpoint = new EndpointAddress(url);
                    client = new IeCatchCommServiceClient(binding, endpoint);

                }

                client.Open();
                var request = new ECatch.Communication.BO.VesselRequest();
                request.EmailSubject = subject;
                request.RequestContent = fileContent;
                request.RequestID = requestID;
                request.VesselID = vesselCode;
                string result = client.SendRequest(request);
                AppendLogging(result);
                // The service signals success with an empty string; any other text is treated as
                // failure and has already been logged.
                return result == string.Empty;
            }
            catch (Exception ex)
            {
                AppendLogging(ex.Message);
                return false;
            }
            finally
            {
                // Null when the binding or client setup threw before assignment.
                if (client != null)
                {
                    try
                    {
                        // Close can throw, for example on a faulted channel; it is swallowed so
                        // the true or false above still stands.
                        client.Close();
                    }
                    catch (Exception)
                    {
                        //NOP
                    }
                }
            }
        }

        public string ReceiveFile(string url, string vesselCode)
        {
            string fileContent = string.Empty;

            IeCatchCommServiceClient client = null;
            try
            {
                var binding = new WSHttpBinding();
                binding.Name = "TransportSecurity";
                binding.Security.Mode = SecurityMode.Transport;
                binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Certificate;

                var endpoint = new EndpointAddress(url);
                client = new IeCatchCommServiceClient(binding, endpoint);
                client.ClientCredentials.ClientCertificate.SetCertificate(System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine, System.Security.Cryptography.X509Certificates.StoreName.My,
                               System.Security.Cryptography.X509Certificates.X509FindType.FindBySubjectName, "ClientByECatchCertificateCA");

                client.Open();

                var received = client.GetResponse(vesselCode);
                if (received != null)
                {
                    // New replies are queued behind any left from earlier calls. If the server
                    // returns 3, this call returns the first and the next two calls return the
                    // rest, even when those calls fetch nothing new.
                    responses.AddRange(received);
                }

                if (responses.Count > 0)
                {
                    fileContent = responses[0].ResponseContent;
                    responses.RemoveAt(0);
                }
            }
            catch (Exception ex)
            {
                this.AppendLogging(ex.Message);
                // Same value as "no reply queued", so callers must check GetLogging to tell the
                // two apart.
                return string.Empty;
            }
            finally
            {
                if (client != null)
                {
                    try
                    {
                        client.Close();
                    }
                    catch (Exception)
                    {
                        //NOP
                    }
                }
            }

            return fileContent;
        }

        private void AppendLogging(string logText)
        {
            logging.Append(logText);
            if (logging.Length > MAX_LOG_SIZE)
            {
                // Drops the oldest 2000 characters once the length passes 2000. With 1900 buffered
                // and 300 appended, 2200 becomes 200, keeping only the end of the new text.
                logging.Remove(0, MAX_LOG_SIZE);
            }
        }
    }
}
