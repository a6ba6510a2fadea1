using Sydalix.Util.TrakerLibrary.TLink;

namespace Sydalix.Util.TrakerLibrary.BTLibrary
{
    /// <summary>
    /// Transmission state of a mailbox entry from a FES_STATUS reply. Codes other than those named
    /// mean the transmission is still in progress.
    /// </summary>
    public class CommunicationStatus
    {
        public enum CommunicationError : byte
        {
            OK = 0,
            PROCESSING_DATA = 1,

            COMMUNICATION_ERROR_SEQUENCE_COMPLETED = OK,
            COMMUNICATION_ERROR_SENDING_ERROR = PROCESSING_DATA,
        }

        public ulong key;
        public CommunicationError sendError;
        public int sendProgress;

        public CommunicationStatus( TLinkMessage response )
        {
            object[] data = response.getDataFromMessage( "U8,U1,U1".Split( ',' ) );
            key = (ulong)data[0];
            sendError = (CommunicationError)(byte)data[1];
            sendProgress = (byte)data[2];
        }
    }
}
