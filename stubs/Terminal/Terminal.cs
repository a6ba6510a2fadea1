// Stand-in for the satellite terminal, a device that can't be had here. It holds the other end of
// the serial line and answers every T-Link message from its own state: an outbox of uploaded files
// (transmitted files are written to MAILBOX/sent), an inbox read from MAILBOX/inbox (a file named
// *.part is still arriving), and position, levels and versions from its settings.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Sydalix.Util.TrakerLibrary.TLink;

namespace TerminalStandIn
{
    public class Terminal
    {
        private const byte INBOX = 1;
        private const byte OUTBOX = 2;

        private class Entry
        {
            public ulong key;
            public string name;
            public byte box;
            public List<byte> data = new List<byte>();
            public ushort size;
            public byte attrib;
            public DateTime date;
            public DateTime? transmitStart;
            public bool sent;
            public string path;
        }

        public readonly Dictionary<string, string> Settings = new Dictionary<string, string>();
        private readonly string portName;
        private readonly string inboxFolder;
        private readonly string sentFolder;
        private readonly List<Entry> outbox = new List<Entry>();
        private readonly Dictionary<string, ulong> inboxKeys = new Dictionary<string, ulong>();
        private readonly object state = new object();
        private ulong nextKey = 0x5A00000000000001;
        private SerialPort port;
        private Thread reader;
        private Timer transmitter;

        public Terminal( string portName, string mailbox, string settingsFile )
        {
            this.portName = portName;
            inboxFolder = Path.Combine( mailbox, "inbox" );
            sentFolder = Path.Combine( mailbox, "sent" );
            Directory.CreateDirectory( inboxFolder );
            Directory.CreateDirectory( sentFolder );
            foreach( string line in File.ReadAllLines( settingsFile ) )
            {
                int equals = line.IndexOf( '=' );
                if( !line.StartsWith( "#" ) && equals > 0 )
                    Settings[line.Substring( 0, equals ).Trim()] = line.Substring( equals + 1 ).Trim();
            }
        }

        public void start()
        {
            port = new SerialPort( portName, 115200 );
            port.Open();
            reader = new Thread( read ) { IsBackground = true };
            reader.Start();
            transmitter = new Timer( o => transmit(), null, 200, 200 );
        }

        /// <summary>
        /// Stops answering, as a unit that is switched off.
        /// </summary>
        public void stop()
        {
            transmitter.Dispose();
            port.Close();
        }

        private double number( string name )
        {
            return double.Parse( Settings[name], CultureInfo.InvariantCulture );
        }

        private static uint toTime( DateTime time )
        {
            return (uint)( time - new DateTime( 1980, 1, 6 ) ).TotalSeconds;
        }

        private void read()
        {
            List<byte> buffer = new List<byte>();
            byte[] chunk = new byte[4096];
            try
            {
                while( true )
                {
                    int count = port.BaseStream.Read( chunk, 0, chunk.Length );
                    buffer.AddRange( chunk.Take( count ) );
                    while( buffer.Count >= 6 )
                    {
                        int length = ( buffer[2] << 8 ) | buffer[3];
                        if( buffer.Count < length + 6 )
                            break;
                        byte[] frame = buffer.Take( length + 6 ).ToArray();
                        byte[] checksum = PayloadBuilder.GetChecksum( frame, length + 4, 0 );
                        if( checksum[0] != frame[length + 4] || checksum[1] != frame[length + 5] )
                        {
                            buffer.RemoveAt( 0 );
                            continue;
                        }
                        buffer.RemoveRange( 0, length + 6 );
                        TLinkMessage request = TLinkMessage.parsePayload( frame, frame.Length );
                        lock( state )
                            answer( request );
                    }
                }
            }
            catch( Exception e ) when( e is IOException || e is ObjectDisposedException || e is InvalidOperationException || e is OperationCanceledException )
            {
            }
        }

        private void write( byte[] frame )
        {
            port.Write( frame, 0, frame.Length );
        }

        private void reply( TLinkMessage request, object[] values )
        {
            TLinkMessage tlink = TLinkMessage.generateTLinkMessage( request.Name );
            tlink.setMessage( values );
            write( tlink.generatePayload() );
        }

        private void acknowledge( TLinkMessage request, bool ack )
        {
            write( request.generateAckPayload( ack ) );
        }

        private List<Entry> box( byte box )
        {
            if( box == OUTBOX )
                return outbox;
            List<Entry> inbox = new List<Entry>();
            foreach( string path in Directory.GetFiles( inboxFolder ).OrderBy( p => p, StringComparer.Ordinal ) )
            {
                string name = Path.GetFileName( path );
                if( !inboxKeys.ContainsKey( name ) )
                    inboxKeys[name] = nextKey++;
                inbox.Add( new Entry
                {
                    key = inboxKeys[name], box = INBOX, path = path, date = File.GetLastWriteTime( path ),
                    name = name.EndsWith( ".part" ) ? name.Substring( 0, name.Length - 5 ) : name,
                    size = (ushort)new FileInfo( path ).Length, sent = !name.EndsWith( ".part" ),
                } );
            }
            return inbox;
        }

        /// <summary>
        /// The key under which an inbox file is listed.
        /// </summary>
        public ulong inboxKey( string fileName )
        {
            lock( state )
                return box( INBOX ).First( e => Path.GetFileName( e.path ) == fileName ).key;
        }

        private Entry find( ulong key, byte box )
        {
            return this.box( box ).FirstOrDefault( e => e.key == key );
        }

        private void remove( Entry entry )
        {
            if( entry.box == OUTBOX )
                outbox.Remove( entry );
            else
                File.Delete( entry.path );
        }

        /// <summary>
        /// A transmission takes TransmitSeconds; then the file is written to sent/.
        /// </summary>
        private void transmit()
        {
            lock( state )
            {
                foreach( Entry entry in outbox.Where( e => e.transmitStart != null && !e.sent ) )
                {
                    if( ( DateTime.Now - entry.transmitStart.Value ).TotalSeconds >= number( "TransmitSeconds" ) )
                    {
                        File.WriteAllBytes( Path.Combine( sentFolder, entry.name ), entry.data.ToArray() );
                        entry.sent = true;
                        entry.attrib = 1;
                    }
                }
            }
        }

        private void answer( TLinkMessage request )
        {
            switch( request.Name )
            {
                case "NAV_GPS":
                    reply( request, new object[] { (int)( number( "Latitude" ) * 1e7 ), (int)( number( "Longitude" ) * 1e7 ), toTime( DateTime.UtcNow ) } );
                    break;

                case "INF_STATUS1":
                case "INF_STATUS2":
                    reply( request, new object[] { (byte)number( "Status" ), (int)( number( "Longitude" ) * 1e7 ), (int)( number( "Latitude" ) * 1e7 ), toTime( DateTime.UtcNow ),
                        (byte)number( "GsmNetwork" ), (byte)number( "GprsNetwork" ), (byte)0, (byte)number( "GsmLevel" ), (byte)0, (byte)0, (byte)number( "SatelliteLevel" ) } );
                    break;

                case "INF_MODEM":
                    reply( request, new object[] { (byte)1 } );
                    break;

                case "CFG_SERIAL_NUMBER":
                    reply( request, new object[] { Settings["SerialNumber"] } );
                    break;

                case "FRW_VERSION":
                    reply( request, version() );
                    break;

                case "FRW_RESET":
                    acknowledge( request, true );
                    new Timer( o => { lock( state ) { TLinkMessage notice = TLinkMessage.generateTLinkMessage( "FRW_VERSION" ); notice.setMessage( version() ); write( notice.generatePayload() ); } },
                        null, (int)( number( "RebootSeconds" ) * 1000 ), Timeout.Infinite );
                    break;

                case "SYS_CLEAR_FS":
                    outbox.Clear();
                    foreach( Entry entry in box( INBOX ) )
                        remove( entry );
                    acknowledge( request, true );
                    break;

                case "SET_PWD":
                    acknowledge( request, true );
                    break;

                case "FES_FILE":
                    upload( request );
                    break;

                case "FES_DATA":
                    {
                        ulong key = (ulong)request.getDataFromMessage( new string[] { "U8" } )[0];
                        Entry entry = find( key, OUTBOX );
                        bool ack = entry != null && entry.data.Count + request.Message.Length - 8 <= entry.size;
                        if( ack )
                            entry.data.AddRange( request.Message.Skip( 8 ) );
                        acknowledge( request, ack );
                    }
                    break;

                case "FES_TX":
                    {
                        Entry entry = find( (ulong)request.getDataFromMessage( new string[] { "U8" } )[0], OUTBOX );
                        bool complete = entry != null && entry.data.Count == entry.size;
                        if( complete )
                        {
                            entry.transmitStart = DateTime.Now;
                            entry.attrib = 2;
                        }
                        acknowledge( request, complete );
                    }
                    break;

                case "FES_FINDFILE":
                    {
                        object[] data = request.getDataFromMessage( "U1,U1,S2".Split( ',' ) );
                        List<Entry> entries = box( (byte)data[0] );
                        short index = (short)data[2];
                        if( index < 0 || index >= entries.Count )
                        {
                            acknowledge( request, false );
                            break;
                        }
                        Entry entry = entries[index];
                        reply( request, new object[] { entry.box, index, entry.key, entry.size, entry.attrib, toTime( entry.date ), entry.name } );
                    }
                    break;

                case "FES_DELETE":
                    {
                        object[] data = request.getDataFromMessage( "U8,U1".Split( ',' ) );
                        Entry entry = find( (ulong)data[0], (byte)data[1] );
                        if( entry != null )
                            remove( entry );
                        acknowledge( request, entry != null );
                    }
                    break;

                case "FES_RX":
                    {
                        object[] data = request.getDataFromMessage( "U8,U1,U2,U1".Split( ',' ) );
                        Entry entry = find( (ulong)data[0], (byte)data[1] );
                        if( entry == null || !entry.sent )
                        {
                            acknowledge( request, false );
                            break;
                        }
                        byte[] content = entry.box == INBOX ? File.ReadAllBytes( entry.path ) : entry.data.ToArray();
                        int packetData = (int)number( "MaxPacket" ) - 10;
                        int start = Math.Min( content.Length, (ushort)data[2] * packetData );
                        TLinkMessage packet = TLinkMessage.generateTLinkMessage( "FES_DATA" );
                        packet.setMessage( new object[] { entry.key, (ushort)data[2], content.Skip( start ).Take( packetData ).ToArray() } );
                        write( packet.generatePayload() );
                    }
                    break;

                case "FES_STATUS":
                    {
                        object[] data = request.getDataFromMessage( "U8,U1".Split( ',' ) );
                        Entry entry = find( (ulong)data[0], (byte)data[1] );
                        if( entry == null )
                            acknowledge( request, false );
                        else if( entry.box == INBOX )
                            reply( request, new object[] { entry.key, (byte)0, (byte)( entry.sent ? 100 : 50 ) } );
                        else if( entry.sent )
                            reply( request, new object[] { entry.key, (byte)0, (byte)100 } );
                        else
                        {
                            double seconds = entry.transmitStart == null ? 0 : ( DateTime.Now - entry.transmitStart.Value ).TotalSeconds;
                            reply( request, new object[] { entry.key, (byte)2, (byte)Math.Min( 99, seconds * 100 / number( "TransmitSeconds" ) ) } );
                        }
                    }
                    break;

                case "FES_CLEAR_MEM":
                    {
                        // Frees the memory of the box's finished files.
                        foreach( Entry entry in box( request.Message[0] ).Where( e => e.sent ).ToList() )
                            remove( entry );
                        acknowledge( request, true );
                    }
                    break;

                case "FES_MEMORY_INFO":
                    reply( request, new object[] { freeMemory(), (uint)number( "TotalMemory" ) } );
                    break;
            }
        }

        private object[] version()
        {
            string[] parts = Settings["Firmware"].Split( '.' );
            uint time = toTime( DateTime.Parse( Settings["FirmwareTime"], CultureInfo.InvariantCulture ) );
            return new object[] { byte.Parse( parts[0] ), byte.Parse( parts[1] ), ushort.Parse( parts[2] ), time, byte.Parse( parts[0] ), byte.Parse( parts[1] ), ushort.Parse( parts[2] ), time };
        }

        private uint freeMemory()
        {
            return (uint)Math.Max( 0, number( "TotalMemory" ) - outbox.Sum( e => (double)e.size ) );
        }

        private void upload( TLinkMessage request )
        {
            object[] data;
            try
            {
                data = request.getDataFromMessage( "Z,U2,Z,Z,U4".Split( ',' ) );
            }
            catch( ArgumentException )
            {
                acknowledge( request, false );
                return;
            }
            string name = (string)data[0];
            ushort size = (ushort)data[1];
            if( name.Length == 0 || name.IndexOfAny( Path.GetInvalidFileNameChars() ) >= 0 )
            {
                acknowledge( request, false );
                return;
            }
            if( size > freeMemory() )
            {
                reply( request, new object[] { 0UL, -1, (ushort)number( "MaxPacket" ) } );
                return;
            }
            Entry entry = new Entry { key = nextKey++, name = name, box = OUTBOX, size = size, date = DateTime.Now };
            outbox.Add( entry );
            reply( request, new object[] { entry.key, (int)freeMemory(), (ushort)number( "MaxPacket" ) } );
        }
    }
}
