/*
 * Checks TLinkMessage framing. A frame is a class byte, an id byte, a big-endian 16-bit payload
 * length, the payload, and two 8-bit running-sum checksum bytes. The tests cover parsing replies
 * and ACK/NAK frames, and converting each field code to and from big-endian bytes.
 */
using System;
using Sydalix.Util.TrakerLibrary.TLink;
using Xunit;

public class TLinkMessageTests
{
    [Fact]
    public void generatePayload_frames_class_id_big_endian_length_and_checksum()
    {
        TLinkMessage tlink = TLinkMessage.generateTLinkMessage( "FES_DELETE" );
        tlink.setMessage( new object[] { 0x0102030405060708UL, (byte)2 } );
        byte[] frame = tlink.generatePayload();

        // The length 0x0009 is 8 bytes for the ulong plus 1 for the byte.
        Assert.Equal( new byte[] { 0x0A, 0x05, 0x00, 0x09, 1, 2, 3, 4, 5, 6, 7, 8, 2 }, frame[..13] );
        byte a = 0, b = 0;
        // Both sums wrap mod 256: a adds each byte and b adds each new a. For FRW_VERSION, 04 03
        // 00 00 gives a = 7 and b = 25 (0x19).
        foreach( byte x in frame[..13] ) { a += x; b += a; }
        Assert.Equal( new byte[] { a, b }, frame[13..] );
        Assert.Equal( new byte[] { 0x04, 0x03, 0x00, 0x00, 0x07, 0x19 }, TLinkMessage.generateTLinkMessage( "FRW_VERSION" ).generatePayloadWithoutMessage() );
    }

    [Fact]
    public void parsePayload_names_replies_and_acknowledgements()
    {
        TLinkMessage reply = TLinkMessage.generateTLinkMessage( "FES_MEMORY_INFO" );
        reply.setMessage( new object[] { 100u, 200u } );
        byte[] frame = reply.generatePayload();
        TLinkMessage parsed = TLinkMessage.parsePayload( frame, frame.Length );
        Assert.Equal( "FES_MEMORY_INFO", parsed.Name );
        Assert.False( parsed.Ack || parsed.NAck );
        Assert.Equal( new object[] { 100u, 200u }, parsed.getDataFromMessage() );

        // An ACK frame carries in its two payload bytes the class and id of the message it
        // acknowledges, and the parsed name comes from those bytes: 0x0A 0x03 is named FES_TX.
        byte[] ack = { 5, 1, 0, 2, 0x0A, 0x03, 0, 0 };
        // The checksum is recomputed into the last two bytes each time the header or payload is
        // edited.
        Array.Copy( PayloadBuilder.GetChecksum( ack, 6, 0 ), 0, ack, 6, 2 );
        parsed = TLinkMessage.parsePayload( ack, ack.Length );
        Assert.Equal( "FES_TX", parsed.Name );
        Assert.True( parsed.Ack );
        Assert.False( parsed.NAck );

        // Id 2 instead of 1 turns the frame into a NAK, here for 0x0A 0x06, FES_RX.
        ack[1] = 2;
        ack[4] = 0x0A; ack[5] = 0x06;
        Array.Copy( PayloadBuilder.GetChecksum( ack, 6, 0 ), 0, ack, 6, 2 );
        parsed = TLinkMessage.parsePayload( ack, ack.Length );
        Assert.Equal( "FES_RX", parsed.Name );
        Assert.True( parsed.NAck );
        Assert.False( parsed.Ack );
    }

    [Fact]
    public void setMessage_and_getDataFromMessage_agree_big_endian_on_every_field_code()
    {
        object[] values = { (byte)0xFE, (sbyte)-2, (ushort)0x1234, (short)-2, 0x12345678u, -5, 0x0102030405060708UL, "NAME.XML" };
        TLinkMessage tlink = TLinkMessage.generateTLinkMessage( "FES_FILE" );
        tlink.setMessage( values );

        // Signed values come out in two's complement: sbyte -2 is FE, short -2 is FF FE and int -5
        // is FF FF FF FB.
        Assert.Equal( new byte[] { 0xFE, 0xFE, 0x12, 0x34, 0xFF, 0xFE, 0x12, 0x34, 0x56, 0x78, 0xFF, 0xFF, 0xFF, 0xFB, 1, 2, 3, 4, 5, 6, 7, 8 }, tlink.Message[..22] );
        // The Z string is followed by a zero byte that ends it.
        Assert.Equal( 0, tlink.Message[^1] );
        // The codes are given in the same order as values, so reading them back must give every
        // value with its original type.
        Assert.Equal( values, tlink.getDataFromMessage( "U1,S1,U2,S2,U4,S4,U8,Z".Split( ',' ) ) );
    }
}
