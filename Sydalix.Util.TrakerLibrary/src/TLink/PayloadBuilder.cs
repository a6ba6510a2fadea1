namespace Sydalix.Util.TrakerLibrary.TLink
{
    public static class PayloadBuilder
    {
        /// <summary>
        /// 8-bit Fletcher checksum of a T-Link frame from its class byte to the end of its payload.
        /// </summary>
        public static byte[] GetChecksum( byte[] data )
        {
            return GetChecksum( data, data.Length, 0 );
        }

        public static byte[] GetChecksum( byte[] data, int count, int offset )
        {
            byte a = 0;
            byte b = 0;
            for( int i = offset; i < offset + count; i++ )
            {
                a += data[i];
                b += a;
            }
            return new byte[] { a, b };
        }
    }
}
