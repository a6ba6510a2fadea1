/*
 * Drives a request and reply link over either a serial port or a CAN adapter, matching incoming
 * bytes against the requests still waiting for an answer. send registers a timer per request in
 * map, keyed by the payload's first two bytes, before writing; each read lands in data, is tested
 * as a whole message, and otherwise is appended to buffer, which is scanned until no pending
 * request matches. A matched reply goes to OnReceive or, while btCommand names a multi-step file
 * or status command, to that command's process method, which sends the next request or raises
 * OnBTCommandReceive. Unanswered plain requests raise a timeout through OnReceive, while
 * file-command steps are resent before the command fails. A 22-byte reply with a fixed header is
 * raised through ReceiveRebootReponse whether or not it was requested.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using Sydalix.Util.TrakerLibrary.TLink;
using System.IO;
using Peak.Can.Basic;
using System.Threading;

namespace Sydalix.Util.TrakerLibrary.BTLibrary
{
    public class PortEngine
    {
        public enum ConnectionType { COM, CAN };
        /// <summary>
        /// The connection type of this PortEngine; close, isOpen, send and the CAN read loop follow
        /// it.
        /// </summary>
        private ConnectionType currentConnection = ConnectionType.COM;
        public delegate void OnReceiveRebootReponse( FrwVersion vr );
        /// <summary>
        /// Raised for each matched reply while no file or status command is running, and for each
        /// plain request whose timer expires.
        /// </summary>
        public event TrakerCOM.OnReceive OnReceive;
        /// <summary>
        /// Raised when a file or status command finishes, fails or is refused by the peer; on every
        /// such path btCommand is already None when it fires, so the handler may start the next
        /// command.
        /// </summary>
        public event TrakerCOM.OnBTCommandReceive OnBTCommandReceive;
        /// <summary>
        /// Raised for the fixed-header 22-byte reply found by ValidateRebootResponse or
        /// checkBufferForRebootResponse; it is not tied to any pending request in map.
        /// </summary>
        public event OnReceiveRebootReponse ReceiveRebootReponse;

        /// <summary>
        /// Pending requests: the key is the payload's first two bytes read with
        /// BitConverter.ToUInt16, and the list holds one timer per outstanding send of that
        /// request, oldest first. A matching reply or a timeout retires the oldest timer through
        /// removeKey. Apart from the reboot reply, incoming bytes are only accepted as a message
        /// while their key is present here.
        /// </summary>
        private Dictionary<ushort, List<Timer>> map = new Dictionary<ushort, List<Timer>>();

        private SerialPort port;
        /// <summary>
        /// Holds the bytes of one serial read, or of the CAN frames gathered since the last 60 ms
        /// pause, and after a buffer match the single message cut out of buffer; data_msg_lenght is
        /// its used length.
        /// </summary>
        private byte[] data;
        private int data_msg_lenght;
        /// <summary>
        /// Accumulates reads that did not form a whole message by themselves, so a reply split
        /// across reads can still be found; buffer_msg_lenght is its used length and
        /// max_buffer_size the capacity it shares with data.
        /// </summary>
        private byte[] buffer;
        private int buffer_msg_lenght;
        private int max_buffer_size;
        /// <summary>
        /// Guards map, data and buffer between the receive handlers, the timer callbacks and send.
        /// Monitor is reentrant, so a process method that calls send while the receive handler
        /// already holds the lock on the same thread does not block.
        /// </summary>
        private object lockObject = new object();

        private string lastError = "";
        /// <summary>
        /// Milliseconds before an unanswered plain request raises a timeout through OnReceive; the
        /// default of 300000 is five minutes.
        /// </summary>
        private int timeout = 300000;
        public int Timeout
        {
            get { return timeout; }
            set { timeout = value; }
        }

        /// <summary>
        /// Milliseconds a file-command step waits before it is resent; sendFile raises it for large
        /// files and fireOnFileCommandReceive puts it back to 4000.
        /// </summary>
        private int timeoutCommand = 4000;

        /// <summary>
        /// Stream of the transfer in progress: the source for uploads, either the file or the
        /// compressed bytes in memory, and the target for downloads. It is closed when the command
        /// ends.
        /// </summary>
        private Stream file;

        /// <summary>
        /// Multi-step command in progress. While it is not None, replies go to processFileResponse
        /// instead of OnReceive and plain sends are refused as busy.
        /// </summary>
        private BTCommand btCommand = BTCommand.None;
        /// <summary>
        /// Largest upload chunk, the peer's reported packet size minus the 8 key bytes that start
        /// every FES_DATA message; packetSize is the length of the last chunk sent, which a NACK
        /// rewinds by.
        /// </summary>
        private ushort uploadMaxPacketSize;
        private ushort packetSize;
        /// <summary>
        /// Expected download length, compared with the stream position to detect the end; when
        /// decompressing it is the compressed length.
        /// </summary>
        private ushort fileSize;
        /// <summary>
        /// Eight-byte file key in wire order, taken from the upload reply or built from the
        /// caller's ulong for a download, and copied to the front of every FES_DATA or FES_RX
        /// message.
        /// </summary>
        private byte[] key = new byte[8];
        /// <summary>
        /// Copy of the latest file-command payload, which onTimeoutFileCommand resends.
        /// </summary>
        private byte[] lastPayload;
        private byte directoryID = 0;

        /// <summary>
        /// vesselStatus is built across the two replies of getVesselStatus and trakerStatus across
        /// the three replies of getTrakerStatus before being handed to OnBTCommandReceive.
        /// </summary>
        private VesselStatus vesselStatus = null;
        private TrakerStatus trakerStatus = null;

        /// <summary>
        /// Set true by downloadAndDecompressFile and false by downloadFile; when true,
        /// processDownload replaces the received bytes with their LZMA-decompressed form before
        /// closing the file.
        /// </summary>
        private bool decompressFile = false;
        private string filePath = "";

        /// <summary>
        /// Collects results across chained find requests. It is cleared once OnBTCommandReceive
        /// returns, so BTCommandArgs keeps a copy.
        /// </summary>
        private List<FindFileResponse> listFindAll = new List<FindFileResponse>();

        public ConnectionType CurrentConnection
        {
            get { return currentConnection; }
            set { currentConnection = value; }
        }

        /// <summary>
        /// One-shot 60 ms timer restarted on every CAN frame; when it finally fires,
        /// deleteCANbuffer processes the bytes gathered so far.
        /// </summary>
        Timer CANtimer;
        private CANport canport;

        static private int[] portBaudRates = new int[] { 75, 110, 134, 150, 300, 600, 1200, 1800, 2400, 4800, 7200, 9600, 14400, 19200, 38400, 57600, 115200, 128000 };
        static private int portDefaultBaudRate = 115200;


        /// <summary>
        /// Lists serial port names through SerialPort.GetPortNames or CAN adapters through CANport,
        /// depending on connType.
        /// </summary>
        static public string[] getPorts(ConnectionType connType = ConnectionType.COM)
        {
            string[] ret = null;
            if( connType == ConnectionType.COM )
                ret = SerialPort.GetPortNames();
            else if( connType == ConnectionType.CAN )
                ret = CANport.getCANadapters();
            return ret;
        }

        static public int[] getBaudRates( ConnectionType connType = ConnectionType.COM )
        {
            if( connType == ConnectionType.COM )
                return PortEngine.portBaudRates;
            else
                return CANport.BaudRates;
        }

        static public int DefaultBaudRate( ConnectionType connType = ConnectionType.COM )
        {
            if( connType == ConnectionType.COM )
                return PortEngine.portDefaultBaudRate;
            else
                return CANport.DefaultBaudRate;
        }

        /// <summary>
        /// construct ignores id for serial ports, so 0 is returned for COM; CAN uses CANport's
        /// default.
        /// </summary>
        static public int DefaultID( ConnectionType connType = ConnectionType.COM )
        {
            if( connType == ConnectionType.COM )
                return 0;
            else
                return CANport.DefaultID;
        }

        /// <summary>
        /// The engine works only if construct succeeded; after a bad baud rate or a failed port
        /// creation both ports stay null, getLastError holds the reason and isOpen returns false.
        /// </summary>
        public PortEngine( string portName, int baudRate, int id, ConnectionType _currentConnection )
        {
            construct( portName, baudRate, id, _currentConnection );
        }

        /// <summary>
        /// Creates the port for the chosen connection type, sizes data and buffer, opens the port
        /// and hooks up receiving. A baud rate of 0 or less stops before CurrentConnection or any
        /// port is touched. Otherwise CurrentConnection is set first, so switching an existing
        /// engine from CAN to COM also ends the CAN read loop.
        /// </summary>
        private void construct( string portName, int baudRate, int id, ConnectionType _currentConnection )
        {
            if( baudRate <= 0 )
            {
                lastError = "BaudRate must be positive.";
                port = null;
                canport = null;
                return;
            }

            try
            {
                CurrentConnection = _currentConnection;
                if( CurrentConnection == ConnectionType.COM )
                    port = new SerialPort( portName, baudRate );
                else if( CurrentConnection == ConnectionType.CAN )
                    canport = new CANport( portName, baudRate, id );
            }
            catch( Exception e )
            {
                lastError = e.Message;
                port = null;
                canport = null;
                return;
            }

            if( CurrentConnection == ConnectionType.COM )
            {
                // Serial buffers are fifty times the port's read buffer, 204800 bytes with the
                // default ReadBufferSize of 4096; DataReceived then drives DataReceviedHandler.
                max_buffer_size = port.ReadBufferSize * 50;
                port.DataReceived += new SerialDataReceivedEventHandler( DataReceviedHandler );
                data = new byte[max_buffer_size];
                buffer = new byte[max_buffer_size];
                open();
            }
            else if( CurrentConnection == ConnectionType.CAN )
            {
                // CAN uses fixed 4096-byte buffers, and the receive callback is set only after
                // open has initialized the channel.
                max_buffer_size = 4096;
                data = new byte[max_buffer_size];
                buffer = new byte[max_buffer_size];
                open();
                canport.setReceiveCallBack( new CANport.CANDataReceivedEventHandler( CANReadThreadFunc ) );
            }
        }

        /// <summary>
        /// Runs for as long as this engine's connection type stays CAN. Every frame that arrives
        /// restarts a 60 ms one-shot timer and appends to data. A message is processed only once no
        /// further frame has arrived for 60 ms, which lets a reply split across several CAN frames
        /// be joined first.
        /// </summary>
        private void CANReadThreadFunc()
        {
            canport.setReceiveEvent();
            while( CurrentConnection == ConnectionType.CAN )
            {
                // The 50 ms wait limit lets the loop recheck CurrentConnection even when no frame
                // arrives.
                if( canport.m_ReceiveEvent.WaitOne( 50 ) )
                {
                    if( CANtimer != null )
                    {
                        CANtimer.Dispose();
                    }
                    // Disposing the previous timer and starting a new one restarts the 60 ms count
                    // from the latest frame; frames at 0, 20 and 45 ms lead to processing at about
                    // 105 ms.
                    CANtimer = new Timer( new TimerCallback( deleteCANbuffer ), null, 60, 0 );
                    // Argument 0 only reads the pending frames into data under the lock, without
                    // processing them.
                    DataReceviedHandlerCAN( 0 );
                }
            }
        }

        /// <summary>
        /// Timer callback: argument 1 makes DataReceviedHandlerCAN run workBuffer on the gathered
        /// bytes and then start data afresh.
        /// </summary>
        private void deleteCANbuffer( object stateInfo )
        {
            DataReceviedHandlerCAN( 1 );
        }

        /// <summary>
        /// Closes the port when the engine is collected without an explicit close.
        /// </summary>
        ~PortEngine()
        {
            close();
        }

        /// <summary>
        /// Closes only the port that matches CurrentConnection, and only if it is open; the engine
        /// and its buffers remain, so the public open can reuse it.
        /// </summary>
        public void close()
        {
            if( CurrentConnection == ConnectionType.COM )
            {
                if( port != null )
                {
                    if( isOpen() )
                    {
                        port.Close();
                    }
                }
            }
            else if( CurrentConnection == ConnectionType.CAN )
            {
                if( canport != null )
                {
                    if( isOpen() )
                    {
                        canport.Close();
                    }
                }
            }

        }

        /// <summary>
        /// Reopens this engine on a possibly different port, rate or connection type by closing the
        /// current port and running construct again; returns whether the new port ended up open,
        /// with the reason in getLastError otherwise.
        /// </summary>
        public bool open( string portName, int baudRate, int id, ConnectionType _currentConnection )
        {
            close();
            construct( portName, baudRate, id, _currentConnection );
            return isOpen();
        }

        public string getLastError()
        {
            return lastError;
        }

        /// <summary>
        /// Opens the port that construct created and stores any failure in lastError instead of
        /// throwing; for CAN a PCANBasic.Initialize status other than OK counts as a failure.
        /// </summary>
        private void open()
        {
            if( CurrentConnection == ConnectionType.COM )
            {
                if( port != null )
                {
                    try
                    {
                        port.Open();
                    }
                    catch( Exception e )
                    {
                        lastError = e.Message;
                    }
                }
            }
            else if( CurrentConnection == ConnectionType.CAN )
            {
                if( canport != null )
                {
                    try
                    {
                        TPCANStatus stsResult = PCANBasic.Initialize( canport.CANhandle, TPCANBaudrate.PCAN_BAUD_500K );
                        if( stsResult != TPCANStatus.PCAN_ERROR_OK )
                        {
                            lastError = "Error openning CAN";
                        }
                    }
                    catch( Exception e )
                    {
                        lastError = e.Message;
                    }

                }
            }
        }

        /// <summary>
        /// Reports the state of the port for CurrentConnection; a missing port gives false, and so
        /// does an exception while reading the state, which is also stored in lastError.
        /// </summary>
        public bool isOpen()
        {
            bool ret = false;

            if( CurrentConnection == ConnectionType.COM )
            {
                if( port == null )
                    return false;

                try
                {
                    ret = port.IsOpen;
                }
                catch( Exception e )
                {
                    lastError = e.Message;
                    return false;
                }
            }
            else if( CurrentConnection == ConnectionType.CAN )
            {
                if( canport == null )
                    return false;

                try
                {
                    ret = canport.IsOpen;
                }
                catch( Exception e )
                {
                    lastError = e.Message;
                    return false;
                }
            }
            return ret;
        }

        /// <summary>
        /// Checks for an 8-byte acknowledgement at offset: byte 0 is 5, byte 1 is 1 or 2, bytes 2-3
        /// give length 2, bytes 4-5 name the acknowledged class and message, and bytes 6-7 must
        /// equal the checksum of the first six bytes. Callers make sure eight bytes are present
        /// from offset.
        /// </summary>
        private bool isACKorNACK( byte[] buff, int offset, byte classID, byte msgID )
        {
            if( buff[offset] == 5 )
            {
                if( buff[offset + 1] == 1 || buff[offset + 1] == 2 )
                {
                    if( buff[offset + 2] == 0 && buff[offset + 3] == 2 && buff[offset + 4] == classID && buff[offset + 5] == msgID )
                    {
                        byte[] checkData = new byte[6];
                        Array.Copy( buff, offset, checkData, 0, 6 );
                        byte[] checkksum = PayloadBuilder.GetChecksum( checkData );

                        if( checkksum[0] == buff[offset + 6] &&
                            checkksum[1] == buff[offset + 7] )
                            return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Tests whether data on its own is exactly one complete reply to a pending request, so the
        /// usual single-read reply skips buffer. A normal message has its key in bytes 0-1, a
        /// big-endian body length in bytes 2-3 and a two-byte checksum after the body, so bytes 2-3
        /// of 00 10 mean a 16-byte body and 22 bytes in all. A match retires the oldest timer for
        /// its key.
        /// </summary>
        private bool checkData()
        {
            if( data == null || data_msg_lenght < 6 )
                return false;

            ushort key = BitConverter.ToUInt16( data, 0 );
            if( map.ContainsKey( key ) )
            {
                byte[] size = new byte[2];
                size[0] = data[3];
                size[1] = data[2];
                // Bytes 2 and 3 are swapped so that BitConverter, which reads the low byte first
                // on a little-endian host, yields the big-endian length.
                ushort msg_size = BitConverter.ToUInt16( size, 0 );

                if( data_msg_lenght == msg_size + 6 )
                {
                    // The checksum covers header and body, msg_size + 4 bytes from the start, and
                    // must match the last two bytes.
                    byte[] checksum = PayloadBuilder.GetChecksum( data, msg_size + 4, 0 );
                    if( checksum[0] == data[data_msg_lenght - 2] &&
                        checksum[1] == data[data_msg_lenght - 1] )
                    {
                        removeKey( key );
                        return true;
                    }
                }
            }

            // Otherwise data may be an acknowledgement, which must be exactly 8 bytes and whose
            // pending key is the class and message pair in bytes 4-5 rather than bytes 0-1.
            key = BitConverter.ToUInt16( data, 4 );
            if( ( data[0] == 5 ) && ( 8 == data_msg_lenght ) ) 
            {
                // send records any payload that starts with 0x0A 0x06 (FES_RX) under key 0x20A, so
                // an acknowledgement carrying 0A 06, key 0x60A, is also accepted while 0x20A is
                // pending, and ends that request.
                if( map.ContainsKey( key ) || ( key == 0x60A && map.ContainsKey( 0x20A ) ) )
                {
                    if( isACKorNACK( data, 0, data[4], data[5] ) )
                    {
                        removeKey( map.ContainsKey( key ) ? key : (ushort)0x20A );
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Accepts data only when it is exactly 22 bytes starting 04 03 00 10, a 16-byte body plus
        /// 6, with the checksum in bytes 20-21; no pending request is needed.
        /// </summary>
        private bool ValidateRebootResponse()
        {
            if( data == null )
                return false;

            if( data_msg_lenght != 22 )
                return false;

            if( ( data[0] == 0x04 ) && data[1] == 0x03 && data[2] == 0x00 && data[3] == 0x10 )
            {
                byte[] size = new byte[2];
                size[0] = data[3];
                size[1] = data[2];
                ushort msg_size = BitConverter.ToUInt16( size, 0 );

                byte[] checksum = PayloadBuilder.GetChecksum( data, msg_size + 4, 0 );
                if( checksum[0] == data[msg_size + 4] &&
                    checksum[1] == data[msg_size + 5] )
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the first position in buffer where a valid 22-byte reboot reply starts and returns
        /// that offset and its length; positions with fewer than 22 bytes left are not tried, so a
        /// 30-byte buffer is tested at offsets 0 through 8.
        /// </summary>
        private bool checkBufferForRebootResponse( out int offset, out int msg_lenght )
        {
            for( int i = 0; i <= buffer_msg_lenght - 22; i++ )
            {
                if( ( buffer[i] == 0x04 ) && buffer[i + 1] == 0x03 && buffer[i + 2] == 0x00 && buffer[i + 3] == 0x10 )
                {
                    byte[] size = new byte[2];
                    size[0] = buffer[i + 3];
                    size[1] = buffer[i + 2];
                    ushort msg_size = BitConverter.ToUInt16( size, 0 );

                    if( buffer_msg_lenght >= msg_size + 6 + i )
                    {
                        byte[] checksum = PayloadBuilder.GetChecksum( buffer, msg_size + 4, i );
                        if( checksum[0] == buffer[i + msg_size + 4] &&
                            checksum[1] == buffer[i + msg_size + 5] )
                        {
                            offset = i;
                            msg_lenght = msg_size + 6;
                            return true;
                        }
                    }
                }
            }
            offset = -1;
            msg_lenght = -1;
            return false;
        }

        /// <summary>
        /// Scans buffer from the start for the first complete reply to a pending request, either a
        /// full message whose key is in map or an 8-byte acknowledgement whose bytes 4-5 are in
        /// map, and retires that key's oldest timer. Each call starts again at 0, so workBuffer can
        /// call it in a loop until nothing more matches.
        /// </summary>
        private bool checkBuffer( out int offset, out int msg_lenght )
        {
            for( int i = 0; i < buffer_msg_lenght - 6; i++ )
            {
                ushort key = BitConverter.ToUInt16( buffer, i );
                if( map.ContainsKey( key ) )
                {
                    byte[] size = new byte[2];
                    size[0] = buffer[i + 3];
                    size[1] = buffer[i + 2];
                    ushort msg_size = BitConverter.ToUInt16( size, 0 );

                    // The whole message must lie inside the filled part of buffer; an incomplete
                    // one is passed over and its bytes wait for the next read.
                    if( buffer_msg_lenght >= msg_size + 6 + i )
                    {
                        byte[] checksum = PayloadBuilder.GetChecksum( buffer, msg_size + 4, i );
                        if( checksum[0] == buffer[i + msg_size + 4] &&
                            checksum[1] == buffer[i + msg_size + 5] )
                        {
                            offset = i;
                            msg_lenght = msg_size + 6;
                            removeKey( key );
                            return true;
                        }
                    }
                }

                // At each position an acknowledgement is tried as well, starting with byte 5 and
                // keyed by bytes 4-5, with the same 0x60A rule as checkData.
                key = BitConverter.ToUInt16( buffer, i + 4 );
                if( ( buffer[i] == 5 ) )
                {
                    if( map.ContainsKey( key ) || ( key == 0x60A && map.ContainsKey( 0x20A ) ) )
                    {
                        // Only tried once all eight acknowledgement bytes have arrived.
                        if( i + 8 <= buffer_msg_lenght )
                        {
                            if( isACKorNACK( buffer, i, buffer[i + 4], buffer[i + 5] ) )
                            {
                                offset = i;
                                msg_lenght = 8;
                                removeKey( map.ContainsKey( key ) ? key : (ushort)0x20A );
                                return true;
                            }
                        }
                    }
                }
            }
            offset = -1;
            msg_lenght = -1;
            return false;
        }

        /// <summary>
        /// Parses data as one message. While a file or status command runs, every reply goes to
        /// that command's state machine and OnReceive is not raised, even for replies to other
        /// requests.
        /// </summary>
        private void fireOnReceiveEvent()
        {
            ResponseArgs tlinkArgs = new ResponseArgs( TLinkMessage.parsePayload( data, data_msg_lenght ) );

            if( btCommand > BTCommand.None )
            {
                processFileResponse( tlinkArgs.Response );
                return;
            }

            if( this.OnReceive != null )
                this.OnReceive( tlinkArgs );
        }

        /// <summary>
        /// Parses the reboot reply in data and wraps it in a FrwVersion; nothing is parsed when no
        /// handler is attached.
        /// </summary>
        private void fireOnRebootEvent()
        {
            if( this.ReceiveRebootReponse != null )
            {
                ResponseArgs tlinkArgs = new ResponseArgs( TLinkMessage.parsePayload( data, data_msg_lenght ) );
                this.ReceiveRebootReponse( new FrwVersion( tlinkArgs.Response ) );
            }
        }

        /// <summary>
        /// Timeout notice for a plain request, built from its two key bytes rather than from
        /// received data.
        /// </summary>
        private void fireOnReceiveEventTimeout( byte classId, byte msgId )
        {
            if( this.OnReceive != null )
            {
                ResponseArgs tlinkArgs = new ResponseArgs( classId, msgId, true );
                this.OnReceive( tlinkArgs );
            }
        }

        /// <summary>
        /// Common end of most file and status commands: clearing btCommand before raising
        /// OnBTCommandReceive lets the handler issue the next command without a busy refusal, and
        /// timeoutCommand returns to 4000 ms after sendFile may have raised it.
        /// </summary>
        private void fireOnFileCommandReceive( BTCommandArgs commandArgs )
        {
            if( file != null )
            {
                file.Close();
            }
            btCommand = BTCommand.None;

            if( timeoutCommand != 4000 )
                timeoutCommand = 4000;

            if( this.OnBTCommandReceive != null )
                this.OnBTCommandReceive( commandArgs );
        }

        /// <summary>
        /// This always reports the failure as an Upload error.
        /// </summary>
        private void finishCommandWithError( string error )
        {
            file.Close();
            btCommand = BTCommand.None;
            lastError = error;
            BTCommandArgs tlinkArgs = new BTCommandArgs( BTCommand.Upload, BTCommandStatus.Error, null, null, null );
            if( this.OnBTCommandReceive != null )
                this.OnBTCommandReceive( tlinkArgs );
        }

        /// <summary>
        /// Upload state machine. The reply to FES_FILE supplies the file key and the peer's packet
        /// limit and triggers the first chunk; each acknowledged FES_DATA sends the next chunk
        /// until the stream is used up, and a NACK sends the last chunk again. Every FES_DATA
        /// message is the 8-byte key followed by up to uploadMaxPacketSize file bytes.
        /// </summary>
        private void processUpload( TLinkMessage response )
        {
            switch( response.Name )
            {
                case "FES_FILE":
                case "FES_FILE_REPLY":
                    {
                        if( response.NAck )
                        {
                            finishCommandWithError( "RenleTro return NAck." );
                            return;
                        }

                        // fields[0] comes back as a UInt64 and fields[1] as an int; zero in the
                        // first with -1 in the second is answered as the peer lacking memory.
                        object[] fields = response.getDataFromMessage( "U8,S4,U2".Split( ',' ) );

                        if( (UInt64)fields[0] == 0 && (int)fields[1] == -1 )
                        {
                            finishCommandWithError( "Not enough memory space in RenleTro." );
                            return;
                        }

                        // The first 8 reply bytes are the key, and bytes 12-13 hold the packet
                        // limit big-endian, swapped in place before reading; 00 80 gives 128,
                        // leaving 120 data bytes per packet after the key.
                        Array.Copy( response.Message, 0, key, 0, 8 );
                        Array.Reverse( response.Message, 12, 2 );
                        uploadMaxPacketSize = (ushort)( BitConverter.ToUInt16( response.Message, 12 ) - 8 );

                        TLinkMessage tlink = TLinkMessage.generateTLinkMessage( "FES_DATA", null );

                        // The chunk is the packet limit or whatever is left of the stream; a
                        // 300-byte file with a limit of 120 goes out as 120, 120 and 60 bytes.
                        if( file.Length - file.Position > uploadMaxPacketSize )
                        {
                            packetSize = uploadMaxPacketSize;
                        }
                        else
                        {
                            packetSize = (ushort)( file.Length - file.Position );
                        }

                        byte[] msg = new byte[8 + packetSize];

                        Array.Copy( key, 0, msg, 0, 8 );
                        file.Read( msg, 8, packetSize );

                        tlink.Message = msg;

                        // Sending as a file transmission starts the retry timer and keeps this
                        // payload for onTimeoutFileCommand.
                        this.send( tlink.generatePayload(), true );
                    }
                    break;

                case "FES_DATA":
                    {
                        if( response.Ack )
                        {
                            // The last packet has been acknowledged. The reported key is turned
                            // back into a ulong by reversing the bytes, then reversing them again
                            // so the stored wire order stays intact.
                            // fireOnFileCommandReceive closes the stream before the handler runs, so
                            // a handler that starts the next transfer keeps its new stream.
                            if( file.Position == file.Length )
                            {
                                BTCommandArgs tlinkArgs = new BTCommandArgs( BTCommand.Upload, BTCommandStatus.Successful, null, null, null );
                                tlinkArgs.listFindAll = new List<FindFileResponse>();
                                FindFileResponse findFileResponse = new FindFileResponse();
                                findFileResponse.fileSize = (ushort)file.Length;
                                Array.Reverse( key );
                                findFileResponse.key = BitConverter.ToUInt64( key, 0 );
                                Array.Reverse( key );
                                tlinkArgs.listFindAll.Add( findFileResponse );
                                fireOnFileCommandReceive( tlinkArgs );
                            }
                            else
                            {
                                TLinkMessage tlink = TLinkMessage.generateTLinkMessage( "FES_DATA", null );

                                if( file.Length - file.Position > uploadMaxPacketSize )
                                {
                                    packetSize = uploadMaxPacketSize;
                                }
                                else
                                {
                                    packetSize = (ushort)( file.Length - file.Position );
                                }

                                byte[] msg = new byte[8 + packetSize];

                                Array.Copy( key, 0, msg, 0, 8 );
                                file.Read( msg, 8, packetSize );

                                tlink.Message = msg;

                                this.send( tlink.generatePayload(), true );
                            }
                        }
                        if( response.NAck )
                        {
                            TLinkMessage tlink = TLinkMessage.generateTLinkMessage( "FES_DATA", null );

                            // Rewinding by the last chunk length and recomputing the size yields
                            // the same chunk again; after the second chunk of 120 the position
                            // goes from 240 back to 120 and bytes 120-239 are resent.
                            file.Position -= packetSize;

                            if( file.Length - file.Position > uploadMaxPacketSize )
                            {
                                packetSize = uploadMaxPacketSize;
                            }
                            else
                            {
                                packetSize = (ushort)( file.Length - file.Position );
                            }

                            byte[] msg = new byte[8 + packetSize];

                            Array.Copy( key, 0, msg, 0, 8 );
                            file.Read( msg, 8, packetSize );

                            tlink.Message = msg;

                            this.send( tlink.generatePayload(), true );
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Download state machine driven by FES_DATA replies, each carrying the 8-byte key, a
        /// big-endian chunk index in bytes 8-9 and file bytes from byte 10 on. Each chunk is
        /// appended to file and the next index is requested with FES_RX until fileSize bytes are
        /// written or an empty chunk arrives; a reply with a different key is ignored.
        /// </summary>
        private void processDownload( TLinkMessage response )
        {
            switch( response.Name )
            {
                case "FES_DATA":
                    {
                        if( BitConverter.ToUInt64( key, 0 ) == BitConverter.ToUInt64( response.Message, 0 ) )
                        {
                            Array.Reverse( response.Message, 8, 2 );
                            // currentResponse is the index of this chunk; it is incremented and
                            // written back big-endian into bytes 9-10 of the next request, so
                            // index 00 04 leads to a request for 00 05.
                            ushort currentResponse = BitConverter.ToUInt16( response.Message, 8 );

                            file.Write( response.Message, 10, response.Message.Length - 10 );

                            // A reply with no data bytes ends the transfer even if fewer than
                            // fileSize bytes have arrived.
                            if( fileSize == file.Position || response.Message.Length <= 10 )
                            {
                                // With decompression fileSize is the compressed length: that many
                                // bytes are read back from the start, LZMA-decompressed, and the
                                // file is truncated and rewritten with the result.
                                if( decompressFile == true )
                                {
                                    byte[] compressedFile = new byte[fileSize];
                                    file.Position = 0;

                                    file.Read( compressedFile, 0, fileSize );
                                    byte[] decomperssedFile = CompressionLibrary.CompressionUtil.DecompressLZMA( compressedFile );

                                    file.Position = 0;
                                    file.SetLength( 0 );
                                    file.Write( decomperssedFile, 0, decomperssedFile.Length );
                                }
                                file.Close();
                                btCommand = BTCommand.None;

                                if( this.OnBTCommandReceive != null )
                                {
                                    BTCommandArgs tlinkArgs = new BTCommandArgs( BTCommand.Download, BTCommandStatus.Successful, null, null, null );
                                    this.OnBTCommandReceive( tlinkArgs );
                                }
                            }
                            else
                            {
                                // The next FES_RX repeats the key and directory, and byte 11 is 1
                                // as in the first request.
                                byte[] msg = new byte[12];
                                Array.Copy( key, 0, msg, 0, 8 );
                                msg[8] = directoryID;
                                currentResponse++;
                                Array.Copy( BitConverter.GetBytes( currentResponse ), 0, msg, 9, 2 );

                                Array.Reverse( msg, 9, 2 );
                                msg[11] = 1;
                                TLinkMessage tlink = TLinkMessage.generateTLinkMessage( "FES_RX", msg );
                                this.send( tlink.generatePayload(), true );
                            }
                        }
                    }
                    break;

                case "FES_RX":
                    {
                        // A NACK to the FES_RX request ends the download with an Error status.
                        if( response.NAck )
                        {
                            file.Close();
                            btCommand = BTCommand.None;

                            lastError = "File key is wrong.";

                            if( this.OnBTCommandReceive != null )
                            {
                                BTCommandArgs tlinkArgs = new BTCommandArgs( BTCommand.Download, BTCommandStatus.Error, null, null, null );
                                this.OnBTCommandReceive( tlinkArgs );
                            }

                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Walks a directory one index at a time: each found entry is stored and the next index is
        /// requested, and the first NACK ends the walk and reports every stored entry as
        /// Successful. A reply whose directory is anything other than Inbox continues the walk in
        /// Outbox.
        /// </summary>
        private void processFindAll( TLinkMessage response )
        {
            if( response.Name == "FES_FINDFILE" || response.Name == "FES_FINDFILE_RESPONSE" )
            {
                if( response.NAck )
                {
                    fireOnFileCommandReceive( new BTCommandArgs( BTCommand.FindAll, listFindAll, BTCommandStatus.Successful ) );
                    listFindAll.Clear();
                    return;
                }

                FindFileResponse findResponse = new FindFileResponse( response );

                listFindAll.Add( findResponse );
                // find skips the busy check, which is what lets it be chained while btCommand is
                // FindAll.
                find( (short)( findResponse.index + 1 ), findResponse.directoryID == DirectoryType.Inbox ? (byte)DirectoryType.Inbox : (byte)DirectoryType.Outbox );
            }
        }

        /// <summary>
        /// Single lookup: a NACK is reported as NAck with no result, and any other reply of those
        /// names as Ack with the parsed FindFileResponse.
        /// </summary>
        private void processFind( TLinkMessage response )
        {
            if( response.Name == "FES_FINDFILE" || response.Name == "FES_FINDFILE_RESPONSE" )
            {
                if( response.NAck )
                {
                    fireOnFileCommandReceive( new BTCommandArgs( BTCommand.Find, BTCommandStatus.NAck, null, null, null ) );
                    return;
                }

                FindFileResponse findResponse = new FindFileResponse( response );

                fireOnFileCommandReceive( new BTCommandArgs( BTCommand.Find, findResponse, BTCommandStatus.Ack ) );
            }
        }

        /// <summary>
        /// Ends the delete with NAck or Ack; a reply with neither flag, or with another name,
        /// leaves the command running.
        /// </summary>
        private void processDelete( TLinkMessage response )
        {
            if( response.Name == "FES_DELETE" )
            {
                if( response.NAck )
                {
                    fireOnFileCommandReceive( new BTCommandArgs( BTCommand.Delete, BTCommandStatus.NAck, null, null, null ) );
                }
                if( response.Ack )
                {
                    fireOnFileCommandReceive( new BTCommandArgs( BTCommand.Delete, BTCommandStatus.Ack, null, null, null ) );
                }
            }
        }

        /// <summary>
        /// Ends the FES_TX command the same way, with NAck or Ack.
        /// </summary>
        private void processSendFile( TLinkMessage response )
        {
            if( response.Name == "FES_TX" )
            {
                if( response.NAck )
                {
                    fireOnFileCommandReceive( new BTCommandArgs( BTCommand.SendFile, BTCommandStatus.NAck, null, null, null ) );
                }
                if( response.Ack )
                {
                    fireOnFileCommandReceive( new BTCommandArgs( BTCommand.SendFile, BTCommandStatus.Ack, null, null, null ) );
                }
            }
        }

        /// <summary>
        /// Ends the FES_CLEAR_MEM command with NAck or Ack; other replies leave it running.
        /// </summary>
        private void processClearMemory( TLinkMessage response )
        {
            if( response.Name == "FES_CLEAR_MEM" )
            {
                if( response.NAck )
                {
                    fireOnFileCommandReceive( new BTCommandArgs( BTCommand.ClearMemory, BTCommandStatus.NAck, null, null, null ) );
                }
                if( response.Ack )
                {
                    fireOnFileCommandReceive( new BTCommandArgs( BTCommand.ClearMemory, BTCommandStatus.Ack, null, null, null ) );
                }
            }
        }

        /// <summary>
        /// Two-step status read: the NAV_GPS reply seeds vesselStatus and requests INF_STATUS1, and
        /// the status reply adds power before the result is raised.
        /// </summary>
        private void processGetVesselStatus( TLinkMessage response )
        {
            switch( response.Name )
            {
                case "NAV_GPS":
                    {
                        vesselStatus = new VesselStatus( response );
                        TLinkMessage tlink = TLinkMessage.generateTLinkMessage( "INF_STATUS1", null );
                        this.send( tlink.generatePayloadWithoutMessage(), true );
                    }
                    break;

                case "INF_STATUS1":
                case "INF_STATUS2":
                    {
                        // power is bit 4 of the first status byte, so 0 or 1; 0x13 gives (0x13 &
                        // 0x10) >> 4 = 1.
                        vesselStatus.power = (short)( ( response.Message[0] & 0x10 ) >> 4 );
                        fireOnFileCommandReceive( new BTCommandArgs( BTCommand.GetVesselStatus, BTCommandStatus.Successful, vesselStatus, null, null ) );
                    }
                    break;
            }
        }

        /// <summary>
        /// Three-step chain: the serial number reply creates trakerStatus, then the firmware
        /// version and memory information replies are added in turn, each step sending the next
        /// request.
        /// </summary>
        private void processGetTrakerStatus( TLinkMessage response )
        {
            switch( response.Name )
            {
                case "CFG_SERIAL_NUMBER":
                    {
                        trakerStatus = new TrakerStatus( response );
                        TLinkMessage tlink = TLinkMessage.generateTLinkMessage( "FRW_VERSION", null );
                        this.send( tlink.generatePayloadWithoutMessage(), true );
                    }
                    break;

                case "FRW_VERSION":
                    {
                        trakerStatus.setFrwVersion( response );
                        TLinkMessage tlink = TLinkMessage.generateTLinkMessage( "FES_MEMORY_INFO", null );
                        this.send( tlink.generatePayloadWithoutMessage(), true );
                    }
                    break;

                case "FES_MEMORY_INFO":
                    {
                        trakerStatus.setMemoryInfo( response );
                        fireOnFileCommandReceive( new BTCommandArgs( BTCommand.GetTrakerStatus, BTCommandStatus.Successful, null, trakerStatus, null ) );
                    }
                    break;
            }
        }

        private void processGetCommunicationStatus( TLinkMessage response )
        {
            switch( response.Name )
            {
                case "FES_STATUS":
                case "FES_STATUS_REPLY":
                    // A NACK (unknown key) carries no status.
                    fireOnFileCommandReceive( new BTCommandArgs( BTCommand.GetCommunicationStatus, response.NAck ? BTCommandStatus.NAck : BTCommandStatus.Ack, null, null, response.NAck ? null : new CommunicationStatus( response ) ) );
                    break;
            }
        }

        /// <summary>
        /// Routes a reply to the state machine named by btCommand; a reply that the handler does
        /// not expect is dropped without changing state.
        /// </summary>
        private void processFileResponse( TLinkMessage response )
        {
            switch( btCommand )
            {
                case BTCommand.Upload:
                    processUpload( response );
                    break;

                case BTCommand.Download:
                    processDownload( response );
                    break;

                case BTCommand.Find:
                    processFind( response );
                    break;

                case BTCommand.FindAll:
                    processFindAll( response );
                    break;

                case BTCommand.Delete:
                    processDelete( response );
                    break;

                case BTCommand.SendFile:
                    processSendFile( response );
                    break;

                case BTCommand.ClearMemory:
                    processClearMemory( response );
                    break;

                case BTCommand.GetVesselStatus:
                    processGetVesselStatus( response );
                    break;

                case BTCommand.GetTrakerStatus:
                    processGetTrakerStatus( response );
                    break;

                case BTCommand.GetCommunicationStatus:
                    processGetCommunicationStatus( response );
                    break;
            }
        }

        /// <summary>
        /// Handles the latest read in data in this order: a whole matching message in data alone, a
        /// whole reboot reply in data alone, otherwise data is appended to buffer and every
        /// complete matching reply, then every reboot reply, is cut out and raised. A reply that
        /// arrives within one read therefore never touches buffer.
        /// </summary>
        private void workBuffer()
        {
            if( checkData() )
            {
                fireOnReceiveEvent();
                return;
            }

            if( ValidateRebootResponse() )
            {
                fireOnRebootEvent();
                return;
            }

            // When the append would overflow, the older half of buffer is dropped first; with 4096
            // bytes of capacity, 4000 buffered and 200 new, the first 2000 go, leaving 2000 and
            // then 2200 after the append.
            if( buffer_msg_lenght + data_msg_lenght >= max_buffer_size )
            {
                int offset = buffer_msg_lenght / 2;
                Array.Copy( buffer, offset, buffer, 0, buffer_msg_lenght - offset );
                buffer_msg_lenght -= offset;
                Array.Clear( buffer, buffer_msg_lenght, offset );
            }
            Array.Copy( data, 0, buffer, buffer_msg_lenght, data_msg_lenght );
            buffer_msg_lenght += data_msg_lenght;

            int off;
            int msgLength;
            // Each match is moved into data before raising, because fireOnReceiveEvent and
            // fireOnRebootEvent parse data.
            while( checkBuffer( out off, out msgLength ) )
            {
                moveFromBufferToData( off, msgLength );
                fireOnReceiveEvent();
            }

            while( checkBufferForRebootResponse( out off, out msgLength ) )
            {
                moveFromBufferToData( off, msgLength );
                fireOnRebootEvent();
            }
        }

        /// <summary>
        /// Copies one message to data and shifts what follows it to the front of buffer, also
        /// discarding everything before it; a 30-byte buffer with an 8-byte message at offset 5
        /// keeps the 17 bytes from offset 13, loses bytes 0-4, and zeroes the freed tail.
        /// </summary>
        private void moveFromBufferToData( int offset, int lenght )
        {
            Array.Copy( buffer, offset, data, 0, lenght );
            data_msg_lenght = lenght;
            Array.Copy( buffer, offset + lenght, buffer, 0, buffer_msg_lenght - offset - lenght );
            buffer_msg_lenght -= offset + lenght;
            Array.Clear( buffer, buffer_msg_lenght, offset + lenght );
        }

        /// <summary>
        /// opt is the boxed int 0 from the read loop or 1 from the 60 ms timer. With 0,
        /// canport.Read gets data and its length by reference; with 1, the gathered bytes are
        /// processed and data becomes an empty array for the next message. A read error throws away
        /// everything gathered so far.
        /// </summary>
        private void DataReceviedHandlerCAN( object opt )
        {
            try
            {
                Monitor.Enter( lockObject );
                if( (int)opt == 0 )
                {
                    try
                    {
                        canport.Read( ref data, ref data_msg_lenght );
                    }
                    catch( Exception e )
                    {
                        lastError = e.Message;

                        data_msg_lenght = 0;
                        data = new byte[max_buffer_size];
                        return;
                    }
                }
                else
                {
                    workBuffer();
                    data_msg_lenght = 0;
                    data = new byte[max_buffer_size];
                }
            }
            finally
            {
                Monitor.Exit( lockObject );
            }
        }

        /// <summary>
        /// Serial DataReceived handler: reads every byte currently available into data from index
        /// 0, replacing the previous read, and runs workBuffer under the lock; a read error stores
        /// lastError and discards the read.
        /// </summary>
        private void DataReceviedHandler( object sender, SerialDataReceivedEventArgs e )
        {
            try
            {
                Monitor.Enter( lockObject );

                try
                {
                    if( CurrentConnection == ConnectionType.COM )
                    {
                        data_msg_lenght = port.Read( data, 0, port.BytesToRead );
                    }
                }
                catch( Exception ex )
                {
                    lastError = ex.Message;
                    data_msg_lenght = 0;
                    return;
                }
                workBuffer();
            }
            finally
            {
                Monitor.Exit( lockObject );
            }
        }

        /// <summary>
        /// Registers a pending request for payload and writes it to the port. isFileTransmission
        /// marks steps of a file or status command: they get the short retry timer and a saved copy
        /// for resending and are allowed while btCommand is set, whereas plain sends are then
        /// refused as busy. counter is the number of earlier attempts, passed back in by
        /// onTimeoutFileCommand.
        /// </summary>
        public bool send( byte[] payload, bool isFileTransmission, ushort counter = 0 )
        {
            // Every failure below except the busy refusal raises the running command's Error
            // through fireOnFileCommandReceive, which resets btCommand, so a starter that set
            // btCommand needs no cleanup when send returns false.
            if( CurrentConnection == ConnectionType.COM && port == null )
            {
                lastError = "PortEngine is null.";
                if( btCommand > BTCommand.None )
                {
                    fireOnFileCommandReceive( new BTCommandArgs( btCommand, BTCommandStatus.Error, null, null, null ) );
                }
                return false;
            }

            if( !isOpen() )
            {
                open();
                if( !isOpen() )
                {
                    if( btCommand > BTCommand.None )
                    {
                        fireOnFileCommandReceive( new BTCommandArgs( btCommand, BTCommandStatus.Error, null, null, null ) );
                    }
                    return false;
                }
            }

            if( isFileTransmission == false && btCommand > BTCommand.None )
            {
                lastError = "RenleTro is busy.";
                return false;
            }

            ushort key;
            Timer timer;
            try
            {
                Monitor.Enter( lockObject );
                // 0x20A is what BitConverter reads from bytes 0A 02 on a little-endian host, so
                // replies starting 0A 02 match a pending FES_RX.
                if( payload[0] == 0x0A && payload[1] == 0x06 )
                    key = 0x20A;
                else
                    key = BitConverter.ToUInt16( payload, 0 );

                if( isFileTransmission )
                {
                    lastPayload = new byte[payload.Length];
                    ushort[] keyAndCounter = { key, counter };
                    Array.Copy( payload, 0, lastPayload, 0, payload.Length );
                    // keyAndCounter reaches the timer callback as one array, so the retry knows
                    // which key to retire and how many attempts came before.
                    timer = new Timer( new TimerCallback( onTimeoutFileCommand ), keyAndCounter, timeoutCommand, 0 );
                }
                else
                {
                    timer = new Timer( new TimerCallback( onTimeout ), key, timeout, 0 );
                }

                // Timers for one key queue in send order, so repeated sends of the same request
                // each keep their own timeout and are retired oldest first.
                if( map.ContainsKey( key ) )
                {
                    map[key].Add( timer );
                }
                else
                {
                    List<Timer> timers = new List<Timer>();
                    timers.Add( timer );
                    map.Add( key, timers );
                }
            }
            finally
            {
                Monitor.Exit( lockObject );
            }

            // The request was registered before this write, so a reply arriving at once already
            // finds its key in map.
            try
            {
                if( CurrentConnection == ConnectionType.COM )
                    port.Write( payload, 0, payload.Length );
                else if( CurrentConnection == ConnectionType.CAN )
                {
                    canport.Write( payload );
                }
            }
            catch( Exception e )
            {
                lastError = e.Message;
                fireOnFileCommandReceive( new BTCommandArgs( btCommand, BTCommandStatus.Error, null, null, null ) );
                return false;
            }
            return true;
        }

        /// <summary>
        /// A plain request went unanswered: its oldest timer is retired under the lock, and
        /// OnReceive gets a timeout for the request's two key bytes after the lock is released.
        /// </summary>
        private void onTimeout( object stateInfo )
        {
            try
            {
                Monitor.Enter( lockObject );
                if( stateInfo is ushort )
                {
                    removeKey( (UInt16)stateInfo );
                }
            }
            finally
            {
                Monitor.Exit( lockObject );
            }

            if( stateInfo is ushort )
            {
                fireOnReceiveEventTimeout( BitConverter.GetBytes( (ushort)stateInfo )[0], BitConverter.GetBytes( (ushort)stateInfo )[1] );
            }
        }

        /// <summary>
        /// Retry for file-command steps. The counter grows by one per timeout; below 3 the last
        /// payload is resent, and reaching 3 fails the command. With the default 4000 ms, a step
        /// that never gets a reply is sent three times and fails after about 12 seconds.
        /// </summary>
        private void onTimeoutFileCommand( object stateInfo )
        {
            ushort[] keyAndCounter = (UInt16[])stateInfo;
            try
            {
                Monitor.Enter( lockObject );
                if( stateInfo is ushort[] )
                {
                    removeKey( keyAndCounter[0] );
                }
            }
            finally
            {
                Monitor.Exit( lockObject );
            }

            keyAndCounter[1]++;
            if( keyAndCounter[1] >= 3 )
            {
                if( file != null )
                {
                    file.Close();
                }
                lastError = "Timeout.";
                fireOnFileCommandReceive( new BTCommandArgs( btCommand, BTCommandStatus.Error, null, null, null ) );
                return;
            }
            // The resend goes through send again, which registers a new timer carrying the raised
            // counter.
            this.send( lastPayload, true, keyAndCounter[1] );
        }

        /// <summary>
        /// Retires the oldest outstanding send of key: its timer is disposed, cancelling its
        /// pending timeout, and the map entry goes with its last timer. An unknown key is ignored.
        /// </summary>
        private void removeKey( ushort key )
        {
            if( map.ContainsKey( key ) )
            {
                if( map[key].Count == 0 )
                {
                    map.Remove( key );
                    return;
                }

                map[key][0].Dispose();
                map[key].RemoveAt( 0 );
                if( map[key].Count == 0 )
                    map.Remove( key );
            }
        }

        /// <summary>
        /// Starts an upload of a file of at most 65535 bytes, the limit of the ushort length sent
        /// in FES_FILE. Name, recipient and subject lengths are checked before anything is opened;
        /// the stream stays open for processUpload and is closed when the command ends.
        /// </summary>
        public bool uploadFile( string fileName, string filePath, string recipient, string subject, uint protocol )
        {
            if( btCommand > BTCommand.None )
            {
                lastError = "RenleTro is busy.";
                return false;
            }

            if( fileName.Length > 36 )
            {
                lastError = "Filename is too long. Maximum length of string is 36 characters.";
                return false;
            }
            if( recipient.Length > 128 )
            {
                lastError = "Recipient is too long. Maximum length of string is 128 characters.";
                return false;
            }
            if( subject.Length > 36 )
            {
                lastError = "Subject is too long. Maximum length of string is 36 characters.";
                return false;
            }
            if( !File.Exists( Path.Combine( filePath, fileName ) ) )
            {
                lastError = "File doesn't exists.";
                return false;
            }
            if( new FileInfo( Path.Combine( filePath, fileName ) ).Length > ushort.MaxValue )
            {
                lastError = "File is too big. Maximum size is 65535 bytes.";
                return false;
            }


            file = File.OpenRead( Path.Combine( filePath, fileName ) );

            TLinkMessage tlink = TLinkMessage.generateTLinkMessage( "FES_FILE", null );
            tlink.setMessage( new object[] { fileName, (ushort)file.Length, recipient, subject, protocol } );
            btCommand = BTCommand.Upload;
            return this.send( tlink.generatePayload(), true );
        }

        /// <summary>
        /// Like uploadFile, but sends the LZMA-compressed bytes from memory under the name plus
        /// .lzma; the name is capped at 31 characters so that 31 + 5 stays within the 36 allowed,
        /// and only the compressed size is held to 65535 bytes.
        /// </summary>
        public bool compressAndUploadFile( string fileName, string filePath, string recipient, string subject, uint protocol )
        {
            if( btCommand != BTCommand.None )
            {
                lastError = "RenleTro is busy.";
                return false;
            }

            if( fileName.Length > 31 )
            {
                lastError = "Filename is too long. Maximum length of string is 31 characters.";
                return false;
            }
            if( recipient.Length > 128 )
            {
                lastError = "Recipient is too long. Maximum length of string is 128 characters.";
                return false;
            }
            if( subject.Length > 36 )
            {
                lastError = "Subject is too long. Maximum length of string is 36 characters.";
                return false;
            }
            if( !File.Exists( Path.Combine( filePath, fileName ) ) )
            {
                lastError = "File doesn't exists.";
                return false;
            }


            byte[] uncompressedFile;
            try
            {
                uncompressedFile = File.ReadAllBytes( Path.Combine( filePath, fileName ) );
            }
            catch( Exception e )
            {
                lastError = e.Message;
                return false;
            }
            byte[] compressedFile = CompressionLibrary.CompressionUtil.CompressLZMA( uncompressedFile );
            if( compressedFile.Length > ushort.MaxValue )
            {
                lastError = "File is too big. Maximum size is 65535 bytes.";
                return false;
            }

            file = new MemoryStream( compressedFile );
            TLinkMessage tlink = TLinkMessage.generateTLinkMessage( "FES_FILE", null );
            tlink.setMessage( new object[] { fileName + ".lzma", (ushort)compressedFile.Length, recipient, subject, protocol } );
            btCommand = BTCommand.Upload;
            return this.send( tlink.generatePayload(), true );
        }

        /// <summary>
        /// Starts a download into filePath by requesting chunk 0 with FES_RX; the target file is
        /// created, or emptied if it exists, before anything is sent. fileSize tells
        /// processDownload when the transfer is complete and also serves as the stream's buffer
        /// size here.
        /// </summary>
        public bool downloadFile( ulong ukey, string fileName, string filePath, byte directoryID, ushort fileSize )
        {
            if( btCommand != BTCommand.None )
            {
                lastError = "RenleTro is busy.";
                return false;
            }

            if( !Directory.Exists( filePath ) )
            {
                lastError = "File path is not correct.";
                return false;
            }

            btCommand = BTCommand.Download;
            decompressFile = false;
            this.filePath = filePath;
            try
            {
                file = File.Create( Path.Combine( filePath, fileName ), fileSize );
            }
            catch( Exception e )
            {
                btCommand = BTCommand.None;
                lastError = e.Message;
                return false;
            }
            this.fileSize = fileSize;
            // The caller's key is put into wire order: on a little-endian host GetBytes yields the
            // low byte first and the reverse puts the high byte first, so 0x0102030405060708
            // becomes 01 02 03 04 05 06 07 08.
            Array.Copy( BitConverter.GetBytes( ukey ), 0, key, 0, 8 );
            Array.Reverse( key );

            this.directoryID = directoryID;

            // Request layout: key in bytes 0-7, directory in byte 8, big-endian chunk index 0 in
            // bytes 9-10 and 1 in byte 11.
            byte[] msg = new byte[12];
            Array.Copy( key, 0, msg, 0, 8 );
            msg[8] = this.directoryID;
            msg[9] = 0;
            msg[10] = 0;
            msg[11] = 1;

            TLinkMessage tlink = TLinkMessage.generateTLinkMessage( "FES_RX", msg );

            return this.send( tlink.generatePayload(), true );
        }

        /// <summary>
        /// Like downloadFile, but fileSize must be the compressed length, since processDownload
        /// reads back exactly that many bytes to decompress before closing the file.
        /// </summary>
        public bool downloadAndDecompressFile( ulong ukey, string fileName, string filePath, byte directoryID, ushort fileSize )
        {
            if( btCommand != BTCommand.None )
            {
                lastError = "RenleTro is busy.";
                return false;
            }

            if( !Directory.Exists( filePath ) )
            {
                lastError = "File path is not correct.";
                return false;
            }

            btCommand = BTCommand.Download;
            decompressFile = true;
            this.filePath = filePath;
            try
            {
                file = File.Create( Path.Combine( filePath, fileName ) );
            }
            catch( Exception e )
            {
                btCommand = BTCommand.None;
                lastError = e.Message;
                return false;
            }

            this.fileSize = fileSize;
            Array.Copy( BitConverter.GetBytes( ukey ), 0, key, 0, 8 );
            Array.Reverse( key );

            this.directoryID = directoryID;

            byte[] msg = new byte[12];
            Array.Copy( key, 0, msg, 0, 8 );
            msg[8] = this.directoryID;
            msg[9] = 0;
            msg[10] = 0;
            msg[11] = 1;

            TLinkMessage tlink = TLinkMessage.generateTLinkMessage( "FES_RX", msg );

            return this.send( tlink.generatePayload(), true );
        }

        /// <summary>
        /// Sends one FES_FINDFILE lookup without the busy check and without setting btCommand, so
        /// with no command running its reply goes to OnReceive. The message fields are the
        /// directory, a constant 1 and the index.
        /// </summary>
        public bool find( short index, byte directoryID )
        {
            TLinkMessage tlink = TLinkMessage.generateTLinkMessage( "FES_FINDFILE", null );
            tlink.setMessage( new object[] { directoryID, (byte)1, index } );

            return this.send( tlink.generatePayload(), true );
        }

        /// <summary>
        /// Each command starter from here on follows one pattern: refuse while another command
        /// runs, set btCommand so replies reach its state machine, then send; a false return from
        /// send has already reset btCommand.
        /// </summary>
        public bool deleteFile( ulong key, byte directoryID )
        {
            if( btCommand != BTCommand.None )
            {
                lastError = "RenleTro is busy.";
                return false;
            }

            btCommand = BTCommand.Delete;
            TLinkMessage tlink = TLinkMessage.generateTLinkMessage( "FES_DELETE", null );
            tlink.setMessage( new object[] { key, directoryID } );

            return this.send( tlink.generatePayload(), true );
        }

        public bool sendFile( ulong key, byte tx, ushort fileSize )
        {
            if( btCommand != BTCommand.None )
            {
                lastError = "RenleTro is busy.";
                return false;
            }

            btCommand = BTCommand.SendFile;
            TLinkMessage tlink = TLinkMessage.generateTLinkMessage( "FES_TX", null );
            tlink.setMessage( new object[] { key, tx } );

            // Large files get a longer retry interval of fileSize / 20 seconds with integer
            // division: 1000 bytes gives 50000 ms, 210 bytes gives 10000 ms, and 200 or fewer keep
            // 4000 ms.
            if( fileSize > 200 )
            {
                timeoutCommand = fileSize / 20 * 1000;
            }

            return this.send( tlink.generatePayload(), true );
        }

        public bool clearMemory( byte directoryID )
        {
            if( btCommand != BTCommand.None )
            {
                lastError = "RenleTro is busy.";
                return false;
            }

            btCommand = BTCommand.ClearMemory;
            // The message is the directory byte followed by 1.
            byte[] msg = { directoryID, 1 };

            TLinkMessage tlink = TLinkMessage.generateTLinkMessage( "FES_CLEAR_MEM", msg );
            return this.send( tlink.generatePayload(), true );
        }

        /// <summary>
        /// Starts the index walk at 0; processFindAll collects entries until the first NACK.
        /// </summary>
        public bool findAllFiles( byte directoryID )
        {
            if( btCommand != BTCommand.None )
            {
                lastError = "RenleTro is busy.";
                return false;
            }

            btCommand = BTCommand.FindAll;
            return find( 0, directoryID );
        }

        /// <summary>
        /// The reply for that one index ends the command in processFind.
        /// </summary>
        public bool findFile( short index, byte directoryID )
        {
            if( btCommand != BTCommand.None )
            {
                lastError = "RenleTro is busy.";
                return false;
            }

            btCommand = BTCommand.Find;
            return find( index, directoryID );
        }

        /// <summary>
        /// Clears the previous result and starts the NAV_GPS then INF_STATUS1 chain handled by
        /// processGetVesselStatus.
        /// </summary>
        public bool getVesselStatus()
        {
            if( btCommand != BTCommand.None )
            {
                lastError = "RenleTro is busy.";
                return false;
            }

            btCommand = BTCommand.GetVesselStatus;
            vesselStatus = null;

            TLinkMessage tlink = TLinkMessage.generateTLinkMessage( "NAV_GPS", null );
            return this.send( tlink.generatePayloadWithoutMessage(), true );
        }

        /// <summary>
        /// Clears the previous result and starts the serial number, firmware version and memory
        /// information chain handled by processGetTrakerStatus.
        /// </summary>
        public bool getTrakerStatus()
        {
            if( btCommand != BTCommand.None )
            {
                lastError = "RenleTro is busy.";
                return false;
            }

            btCommand = BTCommand.GetTrakerStatus;
            trakerStatus = null;

            TLinkMessage tlink = TLinkMessage.generateTLinkMessage( "CFG_SERIAL_NUMBER", null );
            return this.send( tlink.generatePayloadWithoutMessage(), true );
        }

        /// <summary>
        /// The status request carries the file key and directory; the first FES_STATUS reply ends
        /// the command in processGetCommunicationStatus.
        /// </summary>
        public bool getCommunicationStatus( ulong key, byte directoryID )
        {
            if( btCommand != BTCommand.None )
            {
                lastError = "RenleTro is busy.";
                return false;
            }

            btCommand = BTCommand.GetCommunicationStatus;

            TLinkMessage tlink = TLinkMessage.generateTLinkMessage( "FES_STATUS", null );
            tlink.setMessage( new object[] { key, directoryID } );
            return this.send( tlink.generatePayload(), true );
        }
    }
}
