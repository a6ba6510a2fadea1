using System;
using Sydalix.Util.TrakerLibrary.TLink;

namespace Sydalix.Util.TrakerLibrary.BTLibrary
{
    /// <summary>
    /// The running image's version from a FRW_VERSION reply (also the unit's reboot notice).
    /// </summary>
    public class FrwVersion
    {
        public byte RunningMajor;
        public byte RunningMinor;
        public ushort RunningBuild;
        public DateTime RunningTime;

        public FrwVersion( TLinkMessage response )
        {
            object[] data = response.getDataFromMessage( "U1,U1,U2,U4".Split( ',' ) );
            RunningMajor = (byte)data[0];
            RunningMinor = (byte)data[1];
            RunningBuild = (ushort)data[2];
            RunningTime = toTime( (uint)data[3] );
        }

        /// <summary>
        /// T-Link times count seconds from 1980-01-06 00:00.
        /// </summary>
        internal static DateTime toTime( uint seconds )
        {
            return new DateTime( 1980, 1, 6 ).AddSeconds( seconds );
        }
    }
}
