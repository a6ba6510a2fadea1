using System;
using Sydalix.Util.TrakerLibrary.TLink;

namespace Sydalix.Util.TrakerLibrary.BTLibrary
{
    /// <summary>
    /// Position from a NAV_GPS reply (1e-7 degree units), with the power flag that PortEngine adds
    /// from INF_STATUS1.
    /// </summary>
    public class VesselStatus
    {
        public double latitude;
        public double longitude;
        public DateTime fixTime;
        public short power;

        public VesselStatus( TLinkMessage response )
        {
            object[] data = response.getDataFromMessage( "S4,S4,U4".Split( ',' ) );
            latitude = (int)data[0] / 1e7;
            longitude = (int)data[1] / 1e7;
            fixTime = FrwVersion.toTime( (uint)data[2] );
        }
    }
}
