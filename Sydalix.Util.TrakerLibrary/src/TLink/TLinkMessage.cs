/*
 * Builds and reads T-Link frames. A message is made from the static table, by name or by class and
 * id, and that fixes its field list. setMessage encodes outgoing values into Message, and
 * generatePayload wraps them with the length and a Fletcher checksum. Incoming bytes go through
 * parsePayload, which turns an ACK or NACK into the message it answers with a flag set;
 * getDataFromMessage then decodes the payload by its field list. Multi-byte numbers pass through
 * bigEndian, so the byte order on the wire does not depend on the host.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Sydalix.Util.TrakerLibrary.TLink
{
    /// <summary>
    /// One T-Link message: class, id, payload length (2 bytes, big-endian), payload and checksum.
    /// Numbers in payloads are big-endian. ACK (class 5 id 1) and NACK (class 5 id 2) carry the
    /// class and id of the message they answer.
    /// </summary>
    public class TLinkMessage
    {
        private const byte ACK_CLASS = 5;
        private const byte ACK_ID = 1;
        private const byte NACK_ID = 2;

        /// <summary>
        /// Name, class, id and the field list of the message the unit sends under that class and id.
        /// </summary>
        private static readonly object[][] table = new object[][]
        {
            new object[] { "NAV_GPS", (byte)0x01, (byte)0x01, "S4,S4,U4" },
            new object[] { "INF_STATUS1", (byte)0x02, (byte)0x01, "U1,S4,S4,U4,U1,U1,U1,U1,U1,U1,U1" },
            new object[] { "INF_STATUS2", (byte)0x02, (byte)0x02, "U1,S4,S4,U4,U1,U1,U1,U1,U1,U1,U1" },
            new object[] { "INF_MODEM", (byte)0x02, (byte)0x03, "" },
            new object[] { "CFG_SERIAL_NUMBER", (byte)0x03, (byte)0x01, "Z" },
            new object[] { "FRW_RESET", (byte)0x04, (byte)0x01, "" },
            new object[] { "FRW_VERSION", (byte)0x04, (byte)0x03, "U1,U1,U2,U4,U1,U1,U2,U4" },
            new object[] { "SYS_CLEAR_FS", (byte)0x06, (byte)0x01, "" },
            new object[] { "SET_PWD", (byte)0x06, (byte)0x02, "" },
            new object[] { "FES_FILE", (byte)0x0A, (byte)0x01, "U8,S4,U2" },
            new object[] { "FES_DATA", (byte)0x0A, (byte)0x02, "U8,U2" },
            new object[] { "FES_TX", (byte)0x0A, (byte)0x03, "" },
            new object[] { "FES_FINDFILE", (byte)0x0A, (byte)0x04, "U1,S2,U8,U2,U1,U4,Z" },
            new object[] { "FES_DELETE", (byte)0x0A, (byte)0x05, "" },
            new object[] { "FES_RX", (byte)0x0A, (byte)0x06, "" },
            new object[] { "FES_STATUS", (byte)0x0A, (byte)0x07, "U8,U1,U1" },
            new object[] { "FES_CLEAR_MEM", (byte)0x0A, (byte)0x08, "" },
            new object[] { "FES_MEMORY_INFO", (byte)0x0A, (byte)0x09, "U4,U4" },
        };

        /// <summary>
        /// Name is set only when the class and id are in the table; for any other frame it stays
        /// null.
        /// </summary>
        public string Name { get; private set; }
        public byte ClassId { get; private set; }
        public byte MsgId { get; private set; }
        /// <summary>
        /// Message holds the payload only, with no header or checksum; for a parsed ACK or NACK it
        /// is the two bytes naming the answered message.
        /// </summary>
        public byte[] Message { get; set; }
        /// <summary>
        /// Ack and NAck are set only by parsePayload, and at most one of them is true.
        /// </summary>
        public bool Ack { get; private set; }
        public bool NAck { get; private set; }
        /// <summary>
        /// Holds the comma-separated field codes from the table row. It is empty for messages
        /// without a payload and for frames missing from the table, where getDataFromMessage()
        /// returns an empty array.
        /// </summary>
        private string fields = "";

        public static TLinkMessage generateTLinkMessage( string name, byte[] message = null )
        {
            // Searches the table row by row. An unknown name throws, whereas the class-and-id
            // overload returns null.
            foreach( object[] row in table )
            {
                if( (string)row[0] == name )
                    return fromRow( row, message );
            }
            throw new ArgumentException( "Unknown T-Link message " + name );
        }

        /// <summary>
        /// The message known by class and id; null when the table has none.
        /// </summary>
        public static TLinkMessage generateTLinkMessage( byte classId, byte msgId )
        {
            foreach( object[] row in table )
            {
                // Each class and id pair occurs once in the table, so the first match is the only
                // one.
                if( (byte)row[1] == classId && (byte)row[2] == msgId )
                    return fromRow( row, null );
            }
            return null;
        }

        private static TLinkMessage fromRow( object[] row, byte[] message )
        {
            TLinkMessage tlink = new TLinkMessage();
            tlink.Name = (string)row[0];
            tlink.ClassId = (byte)row[1];
            tlink.MsgId = (byte)row[2];
            tlink.fields = (string)row[3];
            // A null payload becomes an empty array, so framing and decoding never meet a null
            // Message from here.
            tlink.Message = message ?? new byte[0];
            return tlink;
        }

        /// <summary>
        /// Encodes each value by its type: byte U1, sbyte S1, ushort U2, short S2, uint U4, int S4,
        /// ulong U8, string Z (ASCII, zero-terminated), byte[] as it is.
        /// </summary>
        public void setMessage( object[] values )
        {
            // Values are encoded in array order, and the result replaces any earlier payload. A
            // value of any other type, such as a long or a double, throws before Message is
            // changed.
            List<byte> bytes = new List<byte>();
            foreach( object value in values )
            {
                if( value is byte )
                    bytes.Add( (byte)value );
                else if( value is sbyte )
                    bytes.Add( (byte)(sbyte)value );
                else if( value is ushort )
                    bytes.AddRange( bigEndian( BitConverter.GetBytes( (ushort)value ) ) );
                else if( value is short )
                    bytes.AddRange( bigEndian( BitConverter.GetBytes( (short)value ) ) );
                else if( value is uint )
                    bytes.AddRange( bigEndian( BitConverter.GetBytes( (uint)value ) ) );
                else if( value is int )
                    bytes.AddRange( bigEndian( BitConverter.GetBytes( (int)value ) ) );
                else if( value is ulong )
                    bytes.AddRange( bigEndian( BitConverter.GetBytes( (ulong)value ) ) );
                else if( value is string )
                {
                    // Example: "AB" becomes 41 42 00; characters outside ASCII become '?' under
                    // Encoding.ASCII.
                    bytes.AddRange( Encoding.ASCII.GetBytes( (string)value ) );
                    bytes.Add( 0 );
                }
                else if( value is byte[] )
                    bytes.AddRange( (byte[])value );
                else
                    throw new ArgumentException( "Cannot encode " + value );
            }
            Message = bytes.ToArray();
        }

        private static byte[] bigEndian( byte[] bytes )
        {
            // BitConverter follows the host's order, so on a little-endian host the array is
            // reversed in place and the same array is returned. Example: (ushort)0x1234 is written
            // as 12 34.
            if( BitConverter.IsLittleEndian )
                Array.Reverse( bytes );
            return bytes;
        }

        public byte[] generatePayload()
        {
            return frame( ClassId, MsgId, Message );
        }

        public byte[] generatePayloadWithoutMessage()
        {
            return frame( ClassId, MsgId, new byte[0] );
        }

        /// <summary>
        /// The frame of an ACK (or, with ack false, a NACK) of this message.
        /// </summary>
        public byte[] generateAckPayload( bool ack )
        {
            // Example: an ACK for class 0x0A id 0x04 is 05 01 00 02 0A 04 followed by the checksum
            // 16 41.
            return frame( ACK_CLASS, ack ? ACK_ID : NACK_ID, new byte[] { ClassId, MsgId } );
        }

        private static byte[] frame( byte classId, byte msgId, byte[] message )
        {
            // The frame is class, id, the length's high and low bytes, the payload, then two
            // checksum bytes, which is six bytes on top of the payload. Example: a 300-byte
            // payload gives length bytes 01 2C.
            byte[] payload = new byte[message.Length + 6];
            payload[0] = classId;
            payload[1] = msgId;
            payload[2] = (byte)( message.Length >> 8 );
            payload[3] = (byte)message.Length;
            Array.Copy( message, 0, payload, 4, message.Length );
            byte[] checksum = PayloadBuilder.GetChecksum( payload, message.Length + 4, 0 );
            payload[message.Length + 4] = checksum[0];
            payload[message.Length + 5] = checksum[1];
            return payload;
        }

        /// <summary>
        /// Reads one whole frame. An ACK or NACK gives the acknowledged message's name with Ack or
        /// NAck set; a class and id that the table lacks give a message without a name.
        /// </summary>
        public static TLinkMessage parsePayload( byte[] data, int length )
        {
            // data must start at the class byte, and length must count the whole frame with its
            // checksum. The declared size is capped at length minus 6. Example: a frame that
            // declares 4 bytes but arrived as only 8 bytes gives a 2-byte payload.
            int size = ( data[2] << 8 ) | data[3];
            byte[] message = new byte[Math.Min( size, length - 6 )];
            Array.Copy( data, 4, message, 0, message.Length );

            // Only a class-5 frame with id 1 or 2 and exactly two payload bytes counts as an
            // acknowledgement; any other class-5 frame is parsed below as an ordinary, nameless
            // message.
            if( data[0] == ACK_CLASS && ( data[1] == ACK_ID || data[1] == NACK_ID ) && message.Length == 2 )
            {
                // generateTLinkMessage builds a new object on each call, so setting the flags
                // changes no shared state. The result carries the answered message's name and
                // field list, while Message holds only the two acknowledged bytes.
                TLinkMessage acknowledged = generateTLinkMessage( message[0], message[1] ) ?? new TLinkMessage { ClassId = message[0], MsgId = message[1] };
                acknowledged.Ack = data[1] == ACK_ID;
                acknowledged.NAck = data[1] == NACK_ID;
                acknowledged.Message = message;
                return acknowledged;
            }

            // An unknown class and id still give a message, without name or field list, so this
            // method never returns null.
            TLinkMessage tlink = generateTLinkMessage( data[0], data[1] ) ?? new TLinkMessage { ClassId = data[0], MsgId = data[1] };
            tlink.Message = message;
            return tlink;
        }

        public object[] getDataFromMessage()
        {
            // An empty field list gives an empty array. Splitting "" would instead give one empty
            // code, and that would throw.
            return getDataFromMessage( fields.Length == 0 ? new string[0] : fields.Split( ',' ) );
        }

        /// <summary>
        /// Decodes the payload by field codes (U1, S1, U2, S2, U4, S4, U8, Z), in order.
        /// </summary>
        public object[] getDataFromMessage( string[] fields )
        {
            // Fields are read in order from offset 0, and bytes left after the last field are
            // ignored. Example: "U1,S2" over 02 FF FE gives (byte)2 and (short)-2.
            object[] data = new object[fields.Length];
            int offset = 0;
            for( int i = 0; i < fields.Length; i++ )
            {
                switch( fields[i] )
                {
                    // U1 and S1 index Message directly, so a payload too short for them throws
                    // IndexOutOfRangeException rather than the ArgumentOutOfRangeException that
                    // read gives for wider fields.
                    case "U1": data[i] = Message[offset]; offset += 1; break;
                    case "S1": data[i] = (sbyte)Message[offset]; offset += 1; break;
                    case "U2": data[i] = BitConverter.ToUInt16( read( offset, 2 ), 0 ); offset += 2; break;
                    case "S2": data[i] = BitConverter.ToInt16( read( offset, 2 ), 0 ); offset += 2; break;
                    case "U4": data[i] = BitConverter.ToUInt32( read( offset, 4 ), 0 ); offset += 4; break;
                    case "S4": data[i] = BitConverter.ToInt32( read( offset, 4 ), 0 ); offset += 4; break;
                    case "U8": data[i] = BitConverter.ToUInt64( read( offset, 8 ), 0 ); offset += 8; break;
                    case "Z":
                        {
                            // A string ends at the next zero byte, or at the payload's end when
                            // there is none, and offset then moves past the terminator.
                            int end = Array.IndexOf( Message, (byte)0, offset );
                            if( end < 0 )
                                end = Message.Length;
                            data[i] = Encoding.ASCII.GetString( Message, offset, end - offset );
                            offset = end + 1;
                        }
                        break;
                    default:
                        throw new ArgumentException( "Unknown field code " + fields[i] );
                }
            }
            return data;
        }

        private byte[] read( int offset, int count )
        {
            // Checks bounds for multi-byte fields and returns a copy, so reversing it for a
            // little-endian host leaves Message unchanged.
            if( offset + count > Message.Length )
                throw new ArgumentOutOfRangeException( "Message", "The message is shorter than its fields." );
            byte[] bytes = new byte[count];
            Array.Copy( Message, offset, bytes, 0, count );
            return bigEndian( bytes );
        }
    }
}
