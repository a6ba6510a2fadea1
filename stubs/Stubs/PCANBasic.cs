// Stand-in for the PCAN adapter's driver (Peak.Can.Basic), a device that can't be had here.
// It offers one adapter, PCAN_USBBUS1, and carries the data bytes of the CAN frames written to it
// over the serial line named by the PCAN_SERIAL environment variable (for example one end of a
// socat pty pair whose other end the terminal stand-in holds); bytes that come back are handed out
// as frames of up to 8 bytes.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace Peak.Can.Basic
{
    public enum TPCANStatus : uint
    {
        PCAN_ERROR_OK = 0x00000,
        PCAN_ERROR_QRCVEMPTY = 0x00020,
        PCAN_ERROR_INITIALIZE = 0x40000,
        PCAN_ERROR_ILLHW = 0x01400,
    }

    public enum TPCANBaudrate : ushort
    {
        PCAN_BAUD_1M = 0x0014,
        PCAN_BAUD_500K = 0x001C,
        PCAN_BAUD_250K = 0x011C,
        PCAN_BAUD_125K = 0x031C,
    }

    public enum TPCANMessageType : byte
    {
        PCAN_MESSAGE_STANDARD = 0x00,
    }

    public enum TPCANParameter : byte
    {
        PCAN_RECEIVE_EVENT = 0x03,
        PCAN_CHANNEL_CONDITION = 0x0D,
    }

    public struct TPCANMsg
    {
        public uint ID;
        public TPCANMessageType MSGTYPE;
        public byte LEN;
        public byte[] DATA;
    }

    public static class PCANBasic
    {
        public const ushort PCAN_USBBUS1 = 0x51;
        public const uint PCAN_CHANNEL_UNAVAILABLE = 0;
        public const uint PCAN_CHANNEL_AVAILABLE = 1;

        private static SerialPort line;
        private static readonly Queue<byte> received = new Queue<byte>();
        private static EventWaitHandle receiveEvent;

        /// <summary>
        /// Unlike the PCAN driver, which sets the bus to this baudrate, the stub ignores it and
        /// opens the serial line at 115200.
        /// </summary>
        public static TPCANStatus Initialize( ushort channel, TPCANBaudrate baudrate )
        {
            string name = Environment.GetEnvironmentVariable( "PCAN_SERIAL" );
            if( channel != PCAN_USBBUS1 || string.IsNullOrEmpty( name ) )
                return TPCANStatus.PCAN_ERROR_ILLHW;
            if( line != null )
                return TPCANStatus.PCAN_ERROR_INITIALIZE;
            lock( received )
                received.Clear();
            line = new SerialPort( name, 115200 );
            line.DataReceived += onData;
            line.Open();
            return TPCANStatus.PCAN_ERROR_OK;
        }

        public static TPCANStatus Uninitialize( ushort channel )
        {
            if( line == null )
                return TPCANStatus.PCAN_ERROR_INITIALIZE;
            line.Close();
            line = null;
            return TPCANStatus.PCAN_ERROR_OK;
        }

        public static TPCANStatus GetStatus( ushort channel )
        {
            return line != null && channel == PCAN_USBBUS1 ? TPCANStatus.PCAN_ERROR_OK : TPCANStatus.PCAN_ERROR_INITIALIZE;
        }

        public static TPCANStatus GetValue( ushort channel, TPCANParameter parameter, out uint value )
        {
            value = channel == PCAN_USBBUS1 && !string.IsNullOrEmpty( Environment.GetEnvironmentVariable( "PCAN_SERIAL" ) )
                ? PCAN_CHANNEL_AVAILABLE : PCAN_CHANNEL_UNAVAILABLE;
            return TPCANStatus.PCAN_ERROR_OK;
        }

        public static TPCANStatus SetValue( ushort channel, TPCANParameter parameter, EventWaitHandle value )
        {
            receiveEvent = value;
            return TPCANStatus.PCAN_ERROR_OK;
        }

        /// <summary>
        /// Only the data bytes go out here; the driver also sends the ID and message type, which
        /// the stub drops.
        /// </summary>
        public static TPCANStatus Write( ushort channel, ref TPCANMsg message )
        {
            if( line == null )
                return TPCANStatus.PCAN_ERROR_INITIALIZE;
            line.Write( message.DATA, 0, message.LEN );
            return TPCANStatus.PCAN_ERROR_OK;
        }

        /// <summary>
        /// Frames read here have ID 0 and hold up to 8 queued bytes however they arrived, whereas
        /// the driver returns each received frame with its ID.
        /// </summary>
        public static TPCANStatus Read( ushort channel, out TPCANMsg message )
        {
            message = new TPCANMsg { MSGTYPE = TPCANMessageType.PCAN_MESSAGE_STANDARD, DATA = new byte[8] };
            lock( received )
            {
                if( line == null )
                    return TPCANStatus.PCAN_ERROR_INITIALIZE;
                if( received.Count == 0 )
                    return TPCANStatus.PCAN_ERROR_QRCVEMPTY;
                while( message.LEN < 8 && received.Count > 0 )
                    message.DATA[message.LEN++] = received.Dequeue();
            }
            return TPCANStatus.PCAN_ERROR_OK;
        }

        private static void onData( object sender, SerialDataReceivedEventArgs e )
        {
            SerialPort port = (SerialPort)sender;
            byte[] bytes = new byte[port.BytesToRead];
            int count = port.Read( bytes, 0, bytes.Length );
            lock( received )
            {
                for( int i = 0; i < count; i++ )
                    received.Enqueue( bytes[i] );
            }
            if( receiveEvent != null )
                receiveEvent.Set();
        }
    }
}
