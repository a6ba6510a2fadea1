using SevenZip.Compression.LZMA;

namespace CompressionLibrary
{
    /// <summary>
    /// LZMA "alone" format, the one the eVMS libraries decode with SevenZipHelper.
    /// </summary>
    public static class CompressionUtil
    {
        public static byte[] CompressLZMA( byte[] data )
        {
            return SevenZipHelper.Compress( data );
        }

        public static byte[] DecompressLZMA( byte[] data )
        {
            return SevenZipHelper.Decompress( data );
        }
    }
}
