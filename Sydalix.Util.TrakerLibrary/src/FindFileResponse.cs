/*
 * Holds one mailbox entry decoded from a FES_FINDFILE payload; the parameterless constructor
 * leaves every field at its default for callers that fill it themselves.
 */
using System;
using Sydalix.Util.TrakerLibrary.TLink;

namespace Sydalix.Util.TrakerLibrary.BTLibrary
{
    /// <summary>
    /// One mailbox entry from a FES_FINDFILE reply, or the uploaded file's key and size.
    /// </summary>
    public class FindFileResponse
    {
        public short index;
        public DirectoryType directoryID;
        public ulong key;
        public string fileName;
        public ushort fileSize;
        public byte attrib;
        public DateTime date;

        public FindFileResponse()
        {
        }

        public FindFileResponse( TLinkMessage response )
        {
            // This field list matches the FES_FINDFILE row in TLinkMessage's table; the U4 time
            // goes through FrwVersion.toTime.
            object[] data = response.getDataFromMessage( "U1,S2,U8,U2,U1,U4,Z".Split( ',' ) );
            directoryID = (DirectoryType)(byte)data[0];
            index = (short)data[1];
            key = (ulong)data[2];
            fileSize = (ushort)data[3];
            attrib = (byte)data[4];
            date = FrwVersion.toTime( (uint)data[5] );
            fileName = (string)data[6];
        }
    }
}
