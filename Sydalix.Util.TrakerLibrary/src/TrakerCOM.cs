/*
 * Wraps one PortEngine, created in the constructor, and passes every call straight on, so return
 * values, events and errors are PortEngine's own. The file commands convert their DirectoryType or
 * Tx argument to its byte value, and the add and remove methods attach handlers to PortEngine's
 * OnReceive, OnBTCommandReceive and ReceiveRebootReponse.
 */
namespace Sydalix.Util.TrakerLibrary.BTLibrary
{
    /// <summary>
    /// Front of one PortEngine for the eVMS libraries. Timeout is in seconds; the file commands
    /// take a DirectoryType and Tx where PortEngine takes a byte.
    /// </summary>
    public class TrakerCOM
    {
        public delegate void OnReceive( ResponseArgs e );
        public delegate void OnBTCommandReceive( BTCommandArgs e );

        /// <summary>
        /// This is the only state, and every member reads or calls it.
        /// </summary>
        private PortEngine portEngine;

        public TrakerCOM( string portName, int baudRate, int id, PortEngine.ConnectionType connectionType )
        {
            portEngine = new PortEngine( portName, baudRate, id, connectionType );
        }

        /// <summary>
        /// Example: setting 5 stores 5000 in PortEngine. Reading uses integer division, so a
        /// PortEngine value of 2500 reads back as 2.
        /// </summary>
        public int Timeout
        {
            get { return portEngine.Timeout / 1000; }
            set { portEngine.Timeout = value * 1000; }
        }

        public void addOnReceiveEvent( OnReceive handler )
        {
            // Handlers combine as delegates do: adding the same one twice calls it twice, and each
            // remove takes off one.
            portEngine.OnReceive += handler;
        }

        public void removeOnReceiveEvent( OnReceive handler )
        {
            portEngine.OnReceive -= handler;
        }

        public void addOnBTCommandReceiveEvent( OnBTCommandReceive handler )
        {
            portEngine.OnBTCommandReceive += handler;
        }

        public void removeOnBTCommandReceiveEvent( OnBTCommandReceive handler )
        {
            portEngine.OnBTCommandReceive -= handler;
        }

        public void addOnReceiveRebootReponse( PortEngine.OnReceiveRebootReponse handler )
        {
            portEngine.ReceiveRebootReponse += handler;
        }

        public void close()
        {
            portEngine.close();
        }

        public bool isOpen()
        {
            return portEngine.isOpen();
        }

        public string getLastError()
        {
            return portEngine.getLastError();
        }

        public bool send( byte[] payload )
        {
            // The second argument is always false for callers of this wrapper.
            return portEngine.send( payload, false );
        }

        public bool compressAndUploadFile( string fileName, string filePath, string recipient, string subject, uint protocol )
        {
            return portEngine.compressAndUploadFile( fileName, filePath, recipient, subject, protocol );
        }

        public bool downloadFile( ulong key, string fileName, string filePath, DirectoryType directoryType, ushort fileSize )
        {
            // The cast sends Inbox as 1 and Outbox as 2.
            return portEngine.downloadFile( key, fileName, filePath, (byte)directoryType, fileSize );
        }

        public bool deleteFile( ulong key, DirectoryType directoryType )
        {
            return portEngine.deleteFile( key, (byte)directoryType );
        }

        public bool sendFile( ulong key, Tx tx, ushort fileSize )
        {
            // The cast sends GSM as 1 and GPRS as 2.
            return portEngine.sendFile( key, (byte)tx, fileSize );
        }

        public bool clearMemory( DirectoryType directoryType )
        {
            return portEngine.clearMemory( (byte)directoryType );
        }

        public bool findAllFiles( DirectoryType directoryType )
        {
            return portEngine.findAllFiles( (byte)directoryType );
        }

        public bool findFile( short index, DirectoryType directoryType )
        {
            return portEngine.findFile( index, (byte)directoryType );
        }

        public bool getVesselStatus()
        {
            return portEngine.getVesselStatus();
        }

        public bool getTrakerStatus()
        {
            return portEngine.getTrakerStatus();
        }

        public bool getCommunicationStatus( ulong key, DirectoryType directoryType )
        {
            return portEngine.getCommunicationStatus( key, (byte)directoryType );
        }
    }
}
