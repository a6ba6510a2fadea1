/*
 * COM contract for Client: sending a vessel file, receiving one queued reply per call, and
 * draining the error log.
 */
namespace Jalravex.UKWebServiceClient

{
    using System;
    using System.Net.Security;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography.X509Certificates;

    /// <summary>
    /// Dual, so COM callers may bind early through the vtable or late through IDispatch.
    /// </summary>
    [Guid("14E0F750-BE4B-472C-BD5B-103D36BFCE3E")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    public interface IClient
    {
        string GetLogging();
        bool SendFile(string url, string vesselCode, string subject, string requestID, string fileContent);
        string ReceiveFile(string url, string vesselCode);

    }
}
