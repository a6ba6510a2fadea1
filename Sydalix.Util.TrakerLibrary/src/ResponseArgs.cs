using Sydalix.Util.TrakerLibrary.TLink;

namespace Sydalix.Util.TrakerLibrary.BTLibrary
{
    /// <summary>
    /// A T-Link reply, or the timeout of a request: then Response is the message named by the
    /// request's class and id, without payload.
    /// </summary>
    public class ResponseArgs
    {
        public TLinkMessage Response { get; private set; }
        public bool Timeout { get; private set; }

        public ResponseArgs( TLinkMessage response )
        {
            Response = response;
        }

        public ResponseArgs( byte classId, byte msgId, bool timeout )
        {
            Response = TLinkMessage.generateTLinkMessage( classId, msgId );
            Timeout = timeout;
        }
    }
}
