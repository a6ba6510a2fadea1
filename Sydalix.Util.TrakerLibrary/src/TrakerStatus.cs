/*
 * Gets the serial number from the reply passed to the constructor, then the firmware version and
 * memory figures from replies passed to the two setters. Until those are called, frwVersion is
 * null and both memory values are 0.
 */
using Sydalix.Util.TrakerLibrary.TLink;

namespace Sydalix.Util.TrakerLibrary.BTLibrary
{
    /// <summary>
    /// Serial number, firmware version and memory of the unit, read by PortEngine.getTrakerStatus.
    /// </summary>
    public class TrakerStatus
    {
        public string serialNumber;
        public FrwVersion frwVersion;
        public uint freeMemory;
        public uint totalMemory;

        public TrakerStatus( TLinkMessage response )
        {
            // Only the first zero-terminated string of the reply is read.
            serialNumber = (string)response.getDataFromMessage( new string[] { "Z" } )[0];
        }

        public void setFrwVersion( TLinkMessage response )
        {
            frwVersion = new FrwVersion( response );
        }

        public void setMemoryInfo( TLinkMessage response )
        {
            object[] data = response.getDataFromMessage( "U4,U4".Split( ',' ) );
            freeMemory = (uint)data[0];
            totalMemory = (uint)data[1];
        }
    }
}
