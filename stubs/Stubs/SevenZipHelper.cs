// Replacement for the outside SevenZip.Compression.LZMA.SevenZipHelper, which no registry serves:
// the LZMA "alone" format (5 property bytes, 8-byte little-endian size, the stream), done by the
// SharpCompress package.
using System;
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace SevenZip.Compression.LZMA
{
    public static class SevenZipHelper
    {
        public static byte[] Compress(byte[] inputBytes)
        {
            MemoryStream output = new MemoryStream();
            MemoryStream packed = new MemoryStream();
            using( LzmaStream encoder = new LzmaStream( new LzmaEncoderProperties(), false, packed ) )
            {
                encoder.Write( inputBytes, 0, inputBytes.Length );
                encoder.Close();
                output.Write( encoder.Properties, 0, 5 );
            }
            output.Write( BitConverter.GetBytes( (long)inputBytes.Length ), 0, 8 );
            byte[] stream = packed.ToArray();
            output.Write( stream, 0, stream.Length );
            return output.ToArray();
        }

        public static byte[] Decompress(byte[] inputBytes)
        {
            byte[] properties = new byte[5];
            Array.Copy( inputBytes, properties, 5 );
            long size = BitConverter.ToInt64( inputBytes, 5 );
            MemoryStream input = new MemoryStream( inputBytes, 13, inputBytes.Length - 13 );
            MemoryStream output = new MemoryStream();
            using( LzmaStream decoder = new LzmaStream( properties, input, input.Length, size ) )
            {
                decoder.CopyTo( output );
            }
            return output.ToArray();
        }
    }
}
