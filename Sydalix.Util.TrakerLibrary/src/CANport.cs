/*
 * Drives one PCAN channel through the PCANBasic API. getCANadapters reports which of the four
 * known channels the driver says are available, and the constructor maps one of those names to its
 * handle and to the frame id used for every write. A handler given to setReceiveCallBack runs on
 * its own background thread. It can wait on m_ReceiveEvent once setReceiveEvent has registered
 * that event with the driver, then call Read to drain the receive queue. Write cuts a payload into
 * consecutive frames of up to 8 bytes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Peak.Can.Basic;

namespace Sydalix.Util.TrakerLibrary.BTLibrary
{
    /// <summary>
    /// A PCAN adapter channel. Written messages are split into CAN frames of up to 8 bytes; the
    /// frames that arrive are joined by PortEngine.
    /// </summary>
    public class CANport
    {
        public delegate void CANDataReceivedEventHandler();

        /// <summary>
        /// The two arrays are parallel: adapterNames[i] is the channel whose handle is
        /// adapterHandles[i].
        /// </summary>
        private static readonly string[] adapterNames = { "PCAN_USBBUS1", "PCAN_USBBUS2", "PCAN_USBBUS3", "PCAN_USBBUS4" };
        private static readonly ushort[] adapterHandles = { 0x51, 0x52, 0x53, 0x54 };

        public static int[] BaudRates = new int[] { 125, 250, 500, 1000 };
        public static int DefaultBaudRate = 500;
        public static int DefaultID = 0x100;

        public ushort CANhandle;
        public AutoResetEvent m_ReceiveEvent = new AutoResetEvent( false );
        private uint id;
        private Thread readThread;

        public static string[] getCANadapters()
        {
            List<string> adapters = new List<string>();
            for( int i = 0; i < adapterHandles.Length; i++ )
            {
                uint condition;
                // A channel is listed only when the condition query succeeds and reports the
                // channel available, so channels that are in use or absent are left out.
                if( PCANBasic.GetValue( adapterHandles[i], TPCANParameter.PCAN_CHANNEL_CONDITION, out condition ) == TPCANStatus.PCAN_ERROR_OK
                    && condition == PCANBasic.PCAN_CHANNEL_AVAILABLE )
                    adapters.Add( adapterNames[i] );
            }
            return adapters.ToArray();
        }

        public CANport( string portName, int baudRate, int id )
        {
            int index = Array.IndexOf( adapterNames, portName );
            if( index < 0 )
                throw new ArgumentException( "Unknown CAN adapter " + portName );
            CANhandle = adapterHandles[index];
            // A negative id selects DefaultID (0x100); any other value is cast to uint unchanged.
            this.id = (uint)( id < 0 ? DefaultID : id );
        }

        public bool IsOpen
        {
            get { return PCANBasic.GetStatus( CANhandle ) == TPCANStatus.PCAN_ERROR_OK; }
        }

        public void Close()
        {
            PCANBasic.Uninitialize( CANhandle );
        }

        public void setReceiveEvent()
        {
            PCANBasic.SetValue( CANhandle, TPCANParameter.PCAN_RECEIVE_EVENT, m_ReceiveEvent );
        }

        public void setReceiveCallBack( CANDataReceivedEventHandler handler )
        {
            // The handler is started once, so it must loop by itself to keep receiving; as a
            // background thread it does not keep the process alive.
            readThread = new Thread( new ThreadStart( handler ) );
            readThread.IsBackground = true;
            readThread.Start();
        }

        /// <summary>
        /// Appends the data of every frame waiting to data, from length on.
        /// </summary>
        public void Read( ref byte[] data, ref int length )
        {
            TPCANMsg message;
            TPCANStatus status;
            // Reads until the driver's queue is empty, and the caller's buffer must have room past
            // length for every waiting frame, or Array.Copy throws. An empty queue ends the read
            // normally; any other status throws, and bytes already appended stay in data and
            // length.
            while( ( status = PCANBasic.Read( CANhandle, out message ) ) == TPCANStatus.PCAN_ERROR_OK )
            {
                Array.Copy( message.DATA, 0, data, length, message.LEN );
                length += message.LEN;
            }
            if( status != TPCANStatus.PCAN_ERROR_QRCVEMPTY )
                throw new InvalidOperationException( "CAN read failed: " + status );
        }

        public void Write( byte[] payload )
        {
            // Example: a 20-byte payload goes out as frames of 8, 8 and 4 bytes with the same id.
            // A failed write throws after the earlier frames have already gone out; an empty
            // payload sends nothing.
            for( int offset = 0; offset < payload.Length; offset += 8 )
            {
                TPCANMsg message = new TPCANMsg();
                message.ID = id;
                message.MSGTYPE = TPCANMessageType.PCAN_MESSAGE_STANDARD;
                message.LEN = (byte)Math.Min( 8, payload.Length - offset );
                message.DATA = new byte[8];
                Array.Copy( payload, offset, message.DATA, 0, message.LEN );
                TPCANStatus status = PCANBasic.Write( CANhandle, ref message );
                if( status != TPCANStatus.PCAN_ERROR_OK )
                    throw new InvalidOperationException( "CAN write failed: " + status );
            }
        }
    }
}
