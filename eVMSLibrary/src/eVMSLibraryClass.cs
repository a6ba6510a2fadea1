/*
 * Wraps a serial-port link to a tracking unit, through the TrakerCOM library, as a COM-visible API
 * for sending files out, fetching received files, reading position and signal status, and clearing
 * the unit's mailboxes. Public methods call private BT_ helpers. Each helper sends one request,
 * lowers a static ACK flag, and polls every 100 ms until one of two static callbacks raises the
 * flag again. The BT command callback also leaves the reply in a static STA_ field and in
 * ResponseStatus. The connection, the flags and the cached status are all static, so every
 * instance shares them; BT command helpers wait for pending TLink requests before sending, and
 * TLink helpers wait for pending BT commands. OpenCommunication must run before the other calls,
 * and it resets compression and the transmit protocol. XML files are shrunk and restored by
 * swapping dictionary values for short braced keys read from GlobalDictionary.xml, and received
 * files may also be LZMA-packed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Sydalix.Util.TrakerLibrary.BTLibrary;

using static Sydalix.Util.TrakerLibrary.BTLibrary.PortEngine;

using Sydalix.Util.TrakerLibrary.TLink;
using NLog;
using System.Xml.Linq;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Security;
using SevenZip.Compression.LZMA;

namespace eVMSLibrary
{
    /// <summary>
    /// Exposed to COM with no class interface generated, so COM clients reach the members only
    /// through IeVMSLibrary; the fixed Guid keeps the registered class identity the same each time
    /// it is built.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("853CED6C-1C83-4063-8FE4-711DDF9EA68B")]
    public class eVMSLibraryClass : IeVMSLibrary
    {
        /// <summary>
        /// One connection shared by every instance. It is created by OpenCommunication and set back
        /// to null by CloseCommunication. Most BT_ methods use it without a null check and rely on
        /// their catch block if it is missing.
        /// </summary>
        static TrakerCOM RenleTro;

        /// <summary>
        /// Port settings remembered so that a later OpenCommunication with the same values keeps
        /// the existing connection instead of reopening it.
        /// </summary>
        private String _ComportNumber { get; set; }
        private Int32 _ComportBaudRate { get; set; }
        private String _DownloadPath { get; set; }
        /// <summary>
        /// Read by SendFile and SendFileInformation; OpenCommunication resets it to false, so
        /// Compression must be called after opening for it to take effect.
        /// </summary>
        private Boolean _UseCompression { get; set; }
        /// <summary>
        /// Static, so GetLastMessage on any instance returns the latest text passed to WriteMessage
        /// by any instance or callback.
        /// </summary>
        private static String _LastMessage { get; set; }
        /// <summary>
        /// Transport handed to BT_SendFile; OpenCommunication sets it to GSM, so TxProtocol must be
        /// called after opening to choose another.
        /// </summary>
        private Tx _TxProtocol { get; set; }

        /// <summary>
        /// Set for each downloaded file in ReceiveFile from whether its name contains ".LZMA", then
        /// passed to Decompress for that file.
        /// </summary>
        private Boolean isLzmaCompressed { get; set; }

        static bool NACK_OnSend = false;
        /// <summary>
        /// Copied from each TLink response by OnTLinkResponseReceive; BT_Clear, BT_Reset,
        /// BT_RefreshSignals and BT_GetCommunicationSignals read it after their flag rises, to tell
        /// a real answer from a timed-out one.
        /// </summary>
        static bool TLinkTimeout = false;

        /// <summary>
        /// Status of the latest BT command reply, written by OnReveiveRenleTroCommand before it
        /// raises an ACK flag; one field serves every BT command, so the value read after a wait is
        /// that of whichever reply came last.
        /// </summary>
        static BTCommandStatus ResponseStatus = 0;

        /// <summary>
        /// Reply payloads left by OnReveiveRenleTroCommand for the BT_ method that is waiting. Each
        /// is cleared at the start of its request and is filled by the callback only for a reply
        /// with the expected status; otherwise it stays null.
        /// </summary>
        static VesselStatus STA_GetVesselStatus;
        static TrakerStatus STA_GetTrakerStatus;
        static CommunicationStatus STA_GetCommunicationStatus;
        static FindFileResponse STA_Upload;
        static List<FindFileResponse> STA_FindAll;


        /// <summary>
        /// Status cache written only by ProcessTLinkInfStatus and read by the public Get...
        /// getters; the two texts come from ParseGSMNetworkStatus.
        /// </summary>
        static String GSMNetworkStatus;
        static String GPRSNetworkStatus;
        /// <summary>
        /// Both levels are assigned from single bytes of the status reply, so once set they lie
        /// between 0 and 255.
        /// </summary>
        static Int32 SatelliteSignalLevel = 0;
        static Int32 GSMSignalLevel = 0;
        /// <summary>
        /// Decoded from bits of the first status byte; both stay false until a status reply has
        /// been processed.
        /// </summary>
        static Boolean BackupBattery = false;
        static Boolean ExternalPower = false;

        /// <summary>
        /// Kept in a field so the same delegate object is handed to addOnBTCommandReceiveEvent in
        /// OpenCommunication and to removeOnBTCommandReceiveEvent in CloseCommunication.
        /// </summary>
        private static TrakerCOM.OnBTCommandReceive RenleTroReceiveCommand = OnReveiveRenleTroCommand;

        /// <summary>
        /// Shared NLog logger for the class; WriteMessage sends every message to it.
        /// </summary>
        static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Cache filled on first use by GetAssemblyDirectory and kept for the life of the process.
        /// </summary>
        private static string assemblyDirectory;

        /// <summary>
        /// Each flag is true while no request of its kind is pending. A BT_ method sets it false
        /// just before sending, and a callback, a refused send or a caught exception sets it true
        /// again. Every path must end with the flag true, or the pending-request checks keep later
        /// requests waiting. The first ten belong to BT commands, the last four to TLink messages.
        /// </summary>
        private static bool ack_Find = true;
        private static bool ack_FindAll = true;
        private static bool ack_Upload = true;
        private static bool ack_Download = true;
        private static bool ack_Delete = true;
        private static bool ack_SendFile = true;
        private static bool ack_ClearMemory = true;
        private static bool ack_GetVesselStatus = true;
        private static bool ack_GetTrakerStatus = true;
        private static bool ack_GetCommunicationStatus = true;
        private static bool ack_InfModem = true;
        private static bool ack_InfStatus = true;
        private static bool ack_Reset = true;
        private static bool ack_Clear = true;
        /// <summary>
        /// Each ACK_ property below wraps its flag the same way and writes a log line only when the
        /// value actually changes, so repeated sets of the same value add nothing to the log.
        /// </summary>
        private static bool ACK_Find { 
            get { return ack_Find; } 
            set {
                if (ack_Find != value)
                {
                    ack_Find = value;
                    WriteMessage("ACK_Find = " + ack_Find);
                }
            }
        }
        private static bool ACK_FindAll
        {
            get { return ack_FindAll; }
            set
            {
                if (ack_FindAll != value)
                {
                    ack_FindAll = value;
                    WriteMessage("ACK_FindAll = " + ack_FindAll);
                }
            }
        }
        private static bool ACK_Upload
        {
            get { return ack_Upload; }
            set
            {
                if (ack_Upload != value)
                {
                    ack_Upload = value;
                    WriteMessage("ACK_Upload = " + ack_Upload);
                }
            }
        }
        private static bool ACK_Download
        {
            get { return ack_Download; }
            set
            {
                if (ack_Download != value)
                {
                    ack_Download = value;
                    WriteMessage("ACK_Download = " + ack_Download);
                }
            }
        }
        private static bool ACK_Delete
        {
            get { return ack_Delete; }
            set
            {
                if (ack_Delete != value)
                {
                    ack_Delete = value;
                    WriteMessage("ACK_Delete = " + ack_Delete);
                }
            }
        }
        private static bool ACK_SendFile
        {
            get { return ack_SendFile; }
            set
            {
                if (ack_SendFile != value)
                {
                    ack_SendFile = value;
                    WriteMessage("ACK_SendFile = " + ack_SendFile);
                }
            }
        }
        private static bool ACK_ClearMemory
        {
            get { return ack_ClearMemory; }
            set
            {
                if (ack_ClearMemory != value)
                {
                    ack_ClearMemory = value;
                    WriteMessage("ACK_ClearMemory = " + ack_ClearMemory);
                }
            }
        }
        private static bool ACK_GetVesselStatus
        {
            get { return ack_GetVesselStatus; }
            set
            {
                if (ack_GetVesselStatus != value)
                {
                    ack_GetVesselStatus = value;
                    WriteMessage("ACK_GetVesselStatus = " + ack_GetVesselStatus);
                }
            }
        }
        private static bool ACK_GetTrakerStatus
        {
            get { return ack_GetTrakerStatus; }
            set
            {
                if (ack_GetTrakerStatus != value)
                {
                    ack_GetTrakerStatus = value;
                    WriteMessage("ACK_GetTrakerStatus = " + ack_GetTrakerStatus);
                }
            }
        }
        private static bool ACK_GetCommunicationStatus
        {
            get { return ack_GetCommunicationStatus; }
            set
            {
                if (ack_GetCommunicationStatus != value)
                {
                    ack_GetCommunicationStatus = value;
                    WriteMessage("ACK_GetCommunicationStatus = " + ack_GetCommunicationStatus);
                }
            }
        }
        private static bool ACK_InfModem
        {
            get { return ack_InfModem; }
            set
            {
                if (ack_InfModem != value)
                {
                    ack_InfModem = value;
                    WriteMessage("ACK_InfModem = " + ack_InfModem);
                }
            }
        }
        private static bool ACK_InfStatus
        {
            get { return ack_InfStatus; }
            set
            {
                if (ack_InfStatus != value)
                {
                    ack_InfStatus = value;
                    WriteMessage("ACK_InfStatus = " + ack_InfStatus);
                }
            }
        }
        private static bool ACK_Reset
        {
            get { return ack_Reset; }
            set
            {
                if (ack_Reset != value)
                {
                    ack_Reset = value;
                    WriteMessage("ACK_Reset = " + ack_Reset);
                }
            }
        }
        private static bool ACK_Clear
        {
            get { return ack_Clear; }
            set
            {
                if (ack_Clear != value)
                {
                    ack_Clear = value;
                    WriteMessage("ACK_Clear = " + ack_Clear);
                }
            }
        }

        /// <summary>
        /// Null until the first status reply is processed; StatusUpdateRequired tests only for
        /// null, so after that the getters return the cached values.
        /// </summary>
        private static DateTime? lastStatusUpdate = null;
        /// <summary>
        /// Connect to the modem
        /// </summary>
        /// <param name="comportNumber">Comport Number: COM1, COM2, etc</param>
        /// <param name="comportBaudRate">Baud Rate: 19200, 112500</param>
        /// <returns>True when successful, False when not</returns>
        public Boolean OpenCommunication(String comportNumber, Int32 comportBaudRate)
        {
            try
            {
                WriteMessage("Starting RenleTro Communication");

                // A change of port or baud drops any current connection first. On the very first
                // call the stored values are unset, so CloseCommunication runs but finds nothing
                // to close.
                if ((comportNumber != _ComportNumber) || (comportBaudRate != _ComportBaudRate))
                {
                    CloseCommunication();
                }

                _ComportNumber = comportNumber;
                _ComportBaudRate = comportBaudRate;
                // Both settings go back to their defaults on every open, including a reopen with
                // the same port, so earlier Compression and TxProtocol calls are lost.
                _UseCompression = false;
                _TxProtocol = Tx.GSM;

                WriteMessage(String.Format("Opening RenleTro Communication on {0} at {1}",
                                                              _ComportNumber,
                                                              _ComportBaudRate));

                // With unchanged port settings the existing connection is kept, and only the
                // settings above are reset.
                if (RenleTro == null)
                {
                    RenleTro = new TrakerCOM(_ComportNumber, _ComportBaudRate, -1, ConnectionType.COM);

                    // Both callbacks are registered once per connection; they raise the ACK flags
                    // that every BT_ wait loop polls.
                    RenleTro.addOnBTCommandReceiveEvent(RenleTroReceiveCommand);
                    RenleTro.addOnReceiveEvent(OnTLinkResponseReceive);

                    WriteMessage(String.Format("RenleTro Communication Opened ({0})", RenleTro.getLastError()));
                }
                // True means nothing threw. It is also returned when an existing connection is
                // reused, and it says nothing about whether the unit answers.
                return (true);
            }
            catch (Exception e)
            {
                // Any exception becomes false without being logged, so GetLastMessage still shows
                // the earlier text.
                return (false);
            }
        }

        /// <summary>
        /// Close the communcation to the modem
        /// </summary>
        /// <returns>True when successful, False when not</returns>
        public Boolean CloseCommunication()
        {
            try
            {
                WriteMessage("Closing RenleTro Communication");

                if (RenleTro != null)
                {
                    // Handlers are removed before the port is closed, so no callback arrives after
                    // RenleTro is set to null.
                    RenleTro.removeOnBTCommandReceiveEvent(RenleTroReceiveCommand);
                    RenleTro.removeOnReceiveEvent(OnTLinkResponseReceive);
                    RenleTro.close();

                    RenleTro = null;
                }
                // Also true when nothing was open.
                return (true);
            }
            catch (Exception e)
            {
                return (false);
            }
        }

        /// <summary>
        /// Get Current position (Lat/Lon) from modem
        /// </summary>
        /// <returns>String with Lat/Lon separated by pipe character (|). "latitude|longitude"</returns>
        public String GetCurrentPosition()
        {
            // Stays empty when the unit returns no vessel status, so callers get "" rather than an
            // error text in that case.
            String Position = String.Empty;
            try
            {
                WriteMessage("Get Current Position");

                // Blocks the caller until the unit answers the status request.
                VesselStatus vesselStatus = BT_GetVesselStatus();

                if (vesselStatus != null)
                {
                    // For latitude 51.5 and longitude 4.25 the result is "51.5|4.25".
                    Position += String.Format("{0}|{1}", 
                                                        vesselStatus.latitude,
                                                        vesselStatus.longitude);
                }
            }
            catch (Exception e)
            {
                WriteMessage(String.Format("GetCurrentPosition Error: {0} {1}", e.Message, e.StackTrace));
                // Errors come back in the return value with a fixed prefix, so callers must check
                // for it before splitting on the pipe.
                return "***ERROR*** " + e.Message;
            }

            return (Position);
        }

        /// <summary>
        /// Send file to Traker (C# Only)
        /// </summary>
        /// <param name="fileName"> File Name to send to Traker</param>
        /// <param name="filePath"> Path of the file </param>
        /// <param name="recipient"> Who will receive the file</param>
        /// <param name="subject"> Subject of the file</param>
        public void SendFile(String fileName, String filePath, String recipient, String subject)
        {
            // Set before the task starts, so IsUploadingFile reports true at once, even before the
            // background work begins.
            uploadingFile = true;
            // The work runs on a thread-pool thread and the method returns at once. Callers poll
            // IsUploadingFile until it turns false, then read GetUploadedKey.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // Reset so that a failed upload leaves 0, which GetUploadedKey then returns;
                    // only an accepted BT_SendFile stores the unit's key.
                    uploadedKey = 0;
                    if (_UseCompression && fileName.ToUpper().Contains(".XML"))
                    {
                        // With compression on, the file name is upper-cased and ".XML" becomes
                        // ".DAT". For example, "report.xml" is sent as "REPORT.DAT". A name
                        // without ".XML" is sent uncoded, since its coded copy would overwrite
                        // its own input.
                        WriteMessage(String.Format("Compressing file {0} to {1}", fileName, fileName.ToUpper().Replace(".XML", ".DAT")));
                        // If compression throws, the catch below logs the error and nothing is
                        // sent.
                        Compress(Path.Combine(filePath, fileName), Path.Combine(filePath, fileName.ToUpper().Replace(".XML", ".DAT")));
                        fileName = fileName.ToUpper().Replace(".XML", ".DAT");
                    }

                    WriteMessage(String.Format("Sending File {0}\\{1} to {2} with Subject {3}", filePath, fileName, recipient, subject));
                    // First step: puts the file into the unit's outbox. The returned record
                    // carries the key and size needed to start the transmission, and null stops
                    // the work here.
                    FindFileResponse file = BT_Upload(fileName, filePath, recipient, subject);

                    if (file != null)
                    {
                        // Second step: asks the unit to transmit the stored file over the protocol
                        // chosen by TxProtocol.
                        if (BT_SendFile(file.key, _TxProtocol, file.fileSize))
                        {
                            uploadedKey = file.key;
                        }
                    }
                }
                catch (Exception e)
                {
                    WriteMessage(String.Format("SendFile Error: {0} {1}", e.Message, e.StackTrace));
                }
                // Cleared after both success and a caught error, so a poller on IsUploadingFile
                // sees the end either way.
                uploadingFile = false;
            });
        }

        /// <summary>
        /// Instance fields written by SendFile's background task and read by GetUploadedKey and
        /// IsUploadingFile.
        /// </summary>
        private ulong uploadedKey = 0;
        private bool uploadingFile = false;

        /// <summary>
        /// Query send file Information (C# Only)
        /// </summary>
        /// <param name="key"> Key received with SND message</param>
        /// <param name="fileName"> File Name to send to satelite</param>
        /// <returns> 
        /// 0 = cannot send file, or not enough time for other, 
        /// 1 = Error Sending File to Satelite, 
        /// 2 = Send File Complete, 
        /// 3 = Sending File in progress
        /// </returns>
        public Int32 SendFileInformation(UInt64 key, String fileName)
        {
            // The name only feeds the log lines below; it is mapped the same way SendFile mapped
            // it, so the logs show the name that was actually sent.
            if (_UseCompression)
            {
                fileName = fileName.ToUpper().Replace(".XML", ".DAT");
            }
            WriteMessage(String.Format("Key {0}", key));

            Int32 result = 0;

            Int32 lastProgress = -999;

            // Blocks until the unit answers the status request for this outbox key.
            CommunicationStatus communicationStatus = BT_GetCommunicationStatus(key, DirectoryType.OutBox);
            if (communicationStatus != null)
            {
                // PROCESSING_DATA counts as a failure only when the library also holds a non-blank
                // last-error text; otherwise it falls through to the in-progress case.
                if (communicationStatus.sendError == CommunicationStatus.CommunicationError.PROCESSING_DATA &&
                    RenleTro.getLastError().Trim() != String.Empty)
                {
                    WriteMessage(String.Format("Error Sending File {0} from RenleTro to Satelite : {1} : {2}", fileName,
                                                                                                                 RenleTro.getLastError(),
                                                                                                                 communicationStatus.sendError));
                    result = 1;
                }
                else if (communicationStatus.sendError == CommunicationStatus.CommunicationError.OK)
                {
                    WriteMessage(String.Format("Sending File {0} is Completed", fileName));
                    result = 2;
                }
                else
                {
                    if (lastProgress < communicationStatus.sendProgress)
                    {
                        WriteMessage(String.Format("{0}", communicationStatus.sendProgress));

                        lastProgress = communicationStatus.sendProgress;

                    }
                    // Any error code other than OK, and PROCESSING_DATA with no error text, is
                    // reported as still sending, and the caller is expected to poll again.
                    result = 3;
                }
            }
            else
            {
                // A missing status, whether from a rejected query or an exception inside
                // BT_GetCommunicationStatus, is reported as a send error.
                WriteMessage(String.Format("Error Sending File {0} from RenleTro to Satelite : {1}", fileName,
                                                                                                       RenleTro.getLastError()));
                result = 1;
            }
            return result;
        }

        /// <summary>
        /// Delete file from Satelite (C# Only)
        /// </summary>
        /// <param name="key">Key received by file</param>
        /// <param name="isOutBox">DirectoryType could be InBox or OutBox</param>
        /// <returns>True when successful, False when not</returns>
        public Boolean DeleteFile(UInt64 key, Boolean isOutBox = true)
        {
            // The flag only chooses the mailbox; the result is BT_Delete's, which is true when the
            // unit accepts the delete.
            if (isOutBox)
            {
                return BT_Delete(key, DirectoryType.OutBox);
            }
            else
            {
                return BT_Delete(key, DirectoryType.InBox);
            }
        }

        /// <summary>
        /// Check if the RenleTro is still searching for new status
        /// </summary>
        /// <returns>True when still searching, False when finished</returns>
        public bool IsRefreshingStatus()
        {
            return refreshingStatus;
        }

        /// <summary>
        /// Check if the RenleTro was refreshed successfully
        /// </summary>
        /// <returns>True when successful, False when not</returns>
        public bool IsRefreshingStatusSucessful()
        {
            // Meaningful only after IsRefreshingStatus turns false; RefreshStatus resets it to
            // false when a refresh starts.
            return refreshingStatusSuccessFul;
        }
        /// <summary>
        /// Both flags are written by RefreshStatus's background task and read by the callers that
        /// poll it.
        /// </summary>
        private bool refreshingStatus = false;
        private bool refreshingStatusSuccessFul = false;
        /// <summary>
        /// Refresh RenleTro status
        /// </summary>
        /// <returns>True when instruction was delivered, false when not</returns>
        public bool RefreshStatus()
        {
            // Without a connection no task is started, and both flags keep their previous values.
            if (RenleTro == null)
            {
                return false;
            }
            // Set before the task starts, so a poll right after this call already sees the refresh
            // as running.
            refreshingStatus = true;
            refreshingStatusSuccessFul = false;
            Task.Factory.StartNew(() =>
            {
                // INF_MODEM goes first and INF_STATUS1 is sent only if it succeeds. The success
                // flag reflects the status request, whose reply fills the cached signal values.
                if (BT_RefreshSignals())
                {
                    refreshingStatusSuccessFul = BT_GetCommunicationSignals();
                }
                refreshingStatus = false;
            });
            // True only says that the refresh was started, not that it will succeed.
            return true;
        }


        /// <summary>
        /// Query GSM network status from RenleTro
        /// </summary>
        /// <returns>Message of current status</returns>
        public String GetGSMNetworkStatus()
        {
            // Before the first status reply, a call with no refresh running starts one and then
            // returns the current cache, an empty string here. A call while a refresh runs, or
            // with no connection, returns the empty placeholder straight away.
            if (StatusUpdateRequired())
            {
                if (IsRefreshingStatus() || !RefreshStatus())
                {
                    return String.Empty;
                }
            }
            // A null cache, before any status reply, is returned as an empty string.
            return GSMNetworkStatus != null ? GSMNetworkStatus : String.Empty;
        }

        /// <summary>
        /// Query GPRS network status from RenleTro
        /// </summary>
        /// <returns>Message of current status</returns>
        public String GetGPRSNetworkStatus()
        {
            if (StatusUpdateRequired())
            {
                if (IsRefreshingStatus() || !RefreshStatus())
                {
                    return String.Empty;
                }
            }
            return GPRSNetworkStatus != null ? GPRSNetworkStatus : String.Empty;
        }

        /// <summary>
        /// Query Satelite Signal Level from RenleTro
        /// </summary>
        /// <returns>Satelite signal level</returns>
        public Int32 GetSatelliteSignalLevel()
        {
            // Returns -1 while a refresh is running or when there is no connection. When this call
            // starts a refresh, it returns the cached level, which is 0 before any reply.
            if (StatusUpdateRequired())
            {
                if (IsRefreshingStatus() || !RefreshStatus())
                {
                    return -1;
                }
            }
            return SatelliteSignalLevel;
        }

        /// <summary>
        /// Query GSM Signal Level from RenleTro
        /// </summary>
        /// <returns>GSM signal level (value 0 to 255)</returns>
        public Int32 GetGSMSignalLevel()
        {
            // Follows the same rule as GetSatelliteSignalLevel; the value is the raw byte at index
            // 7 of the status reply.
            if (StatusUpdateRequired())
            {
                if (IsRefreshingStatus() || !RefreshStatus())
                {
                    return -1;
                }
            }
            return GSMSignalLevel;
        }

        /// <summary>
        /// Query Backup Battery status from RenleTro
        /// </summary>
        /// <returns>True when you have a Battery installed, False when not</returns>
        public Boolean GetBackupBattery()
        {
            // Before any reply, false can mean either no battery or no data yet;
            // IsRefreshingStatusSucessful tells after a refresh whether the status request
            // succeeded.
            if (StatusUpdateRequired())
            {
                if (IsRefreshingStatus() || !RefreshStatus())
                {
                    return false;
                }
            }
            return BackupBattery;
        }

        /// <summary>
        /// Query Power Supply status from RenleTro
        /// </summary>
        /// <returns>True when you have the power supply acomplished, False when not</returns>
        public Boolean GetExternalPower()
        {
            // The value comes from bit 16 of the first status byte, decoded in
            // ProcessTLinkInfStatus.
            if (StatusUpdateRequired())
            {
                if (IsRefreshingStatus() || !RefreshStatus())
                {
                    return false;
                }
            }
            return ExternalPower;
        }

        /// <summary>
        /// Get Last file uploaded to RenleTro
        /// </summary>
        /// <returns>UInt64 Key that represents the file</returns>
        public UInt64 GetUploadedKey()
        {
            // Stays 0 until a SendFile task has its file accepted for transmission, and SendFile
            // resets it to 0 when it starts, so read it only after IsUploadingFile turns false.
            return uploadedKey;
        }

        /// <summary>
        /// Check if RenleTro is uploading file and the operation has finished
        /// </summary>
        /// <returns> True if is uploading, false if not</returns>
        public bool IsUploadingFile()
        {
            return uploadingFile;
        }

        /// <summary>
        /// Delete all files in the inbox older than a day
        /// </summary>
        public bool DeleteOldFiles(String FilePath)
        {
            Boolean BT_Error = false;

            try
            {
                // Works on the inbox; each file costs one status query and possibly one delete,
                // and each waits for its own reply.
                List<FindFileResponse> fileInfo = BT_FindAll(DirectoryType.InBox);
                if (fileInfo != null)
                {
                    for (Int32 FileIndex = 0; FileIndex < fileInfo.Count; FileIndex++)
                    {
                        UInt64 Key = fileInfo[FileIndex].key;

                        CommunicationStatus communicationStatus = BT_GetCommunicationStatus(Key, DirectoryType.InBox);

                        // Only files whose status query returns OK are examined; a file whose
                        // status cannot be read is left on the unit.
                        if (communicationStatus != null && communicationStatus.sendError == CommunicationStatus.CommunicationError.OK)
                        {
                            String FileName = fileInfo[FileIndex].fileName;
                            // A file is deleted only when its progress is under 100 and its date
                            // is more than 24 hours before now. For example, a file dated 30 hours
                            // ago at 40 percent is removed, while the same file at 100 percent is
                            // kept.
                            if (communicationStatus.sendProgress < 100)
                            {
                                if (fileInfo[FileIndex].date < DateTime.Now.AddHours(-24))
                                {
                                    WriteMessage(String.Format("File found, that is older than a day. Deleting {0} from unit.", FileName));
                                    BT_Delete(Key, DirectoryType.InBox);
                                    WriteMessage(String.Format("{0} deleted", FileName));
                                }
                            }
                        }
                    }
                }
                return BT_Error;
            }
            catch (Exception e)
            {
                WriteMessage(String.Format("Error deleting old files: {0} {1}", e.Message, e.StackTrace));
                return false;
            }
        }

        /// <summary>
        /// Receive files from RenleTro
        /// </summary>
        /// <param name="filePath">Path of the file to be downloaded</param>
        /// <returns>String with the full filename separated by pipe character (|), ex: "c:\file1.xml|c:\file2.xml"</returns>
        public String ReceiveFile(String filePath)
        {
            // Receive XML files from the eVessel and put them on the file system
            // for the S57 to pickup
            String Message = String.Empty;


            try
            {
                WriteMessage(String.Format("Downloading files to {0}", filePath));

                // Lists the inbox first, then handles each file in turn; every step blocks until
                // the unit answers that step's request.
                List<FindFileResponse> fileInfo = BT_FindAll(DirectoryType.InBox);
                if (fileInfo != null)
                {
                    for (Int32 FileIndex = 0; FileIndex < fileInfo.Count; FileIndex++)
                    {
                        UInt64 Key = fileInfo[FileIndex].key;

                        CommunicationStatus communicationStatus = BT_GetCommunicationStatus(Key, DirectoryType.InBox);

                        // Files whose status is not OK, or cannot be read, are skipped and stay on
                        // the unit for a later call.
                        if (communicationStatus != null && communicationStatus.sendError == CommunicationStatus.CommunicationError.OK)
                        {
                            String fileName = fileInfo[FileIndex].fileName;
                            String outputFilePath = String.Empty;

                            // The name comes from the unit; IsPlainFileName keeps
                            // Path.Combine(filePath, fileName) from naming a file outside
                            // filePath, and a rejected file is left on the unit.
                            if (!IsPlainFileName(fileName))
                            {
                                WriteMessage(String.Format("Download of file {0} skipped: not a plain file name", fileName));
                                continue;
                            }

                            WriteMessage(String.Format("Downloading file from RenleTro to {0}\\{1}", filePath, fileName));

                            if (BT_Download(Key, fileName, filePath, DirectoryType.InBox, fileInfo[FileIndex].fileSize))
                            {
                                WriteMessage(String.Format("Download of file {0} succesfull", fileName));
                                // Names are matched in upper case. For example, "log.dat.lzma"
                                // becomes "LOG.XML" with LZMA on, and "log.dat" becomes "LOG.XML"
                                // with LZMA off.
                                if (fileName.ToUpper().Contains(".DAT"))
                                {
                                    isLzmaCompressed = fileName.ToUpper().Contains(".LZMA");
                                    outputFilePath = fileName.ToUpper().Replace(".DAT", ".XML").Replace(".LZMA", "");

                                    WriteMessage(String.Format("Decompressing downloaded file {0} to {1}", fileName, outputFilePath));
                                    // The downloaded .DAT file stays in filePath next to the
                                    // restored XML. An exception here jumps to the outer catch and
                                    // ends the whole call with null.
                                    Decompress(Path.Combine(filePath, fileName), Path.Combine(filePath, outputFilePath), isLzmaCompressed);

                                    fileName = outputFilePath;
                                }
                                // Each entry gets a trailing pipe, so two files give
                                // "C:\in\A.XML|C:\in\B.XML|" and no files give an empty string.
                                Message += Path.Combine(filePath, fileName) + "|";

                                // The unit's copy is deleted only after a successful download, so
                                // a failed download is tried again on the next call.
                                BT_Delete(Key, DirectoryType.InBox);
                            }
                            else
                            {
                                // A failed download is given up and deleted only when the file is
                                // under 100 percent and older than 24 hours, the same rule
                                // DeleteOldFiles applies.
                                if (communicationStatus.sendProgress < 100)
                                {
                                    if (fileInfo[FileIndex].date < DateTime.Now.AddHours(-24))
                                    {
                                        WriteMessage(String.Format("Download cancelled. File is older than a day. Deleting {0} from unit.", fileName));
                                        BT_Delete(Key, DirectoryType.InBox);
                                        WriteMessage(String.Format("{0} deleted", fileName));
                                        continue;
                                    }
                                }
                                WriteMessage(String.Format("Download of file {0} failed", fileName));
                            }
                        }
                    }
                }
                else
                {
                    WriteMessage(String.Format("No files to download"));
                }

                return Message;
            }
            catch (Exception e)
            {
                WriteMessage(String.Format("ReceiveFile Error: {0} {1}", e.Message, e.StackTrace));
                // Null, not an empty string, signals an error, and any names gathered before the
                // error are lost.
                return null;
            }
        }

        /// <summary>
        /// Clear All files on Roof Unit InBox and OutBox
        /// </summary>
        public void ClearMailBoxes()
        {
            try
            {
                WriteMessage(String.Format("Clearing All MailBoxes"));

                // The inbox is cleared before the outbox; DeleteAllFiles catches its own errors,
                // so the outbox is still attempted after a failure in the inbox.
                DeleteAllFiles(DirectoryType.InBox);
                DeleteAllFiles(DirectoryType.OutBox);
            }
            catch (Exception e)
            {
                WriteMessage(String.Format("Error Clearing All MailBoxes Error: {0} {1}", e.Message, e.StackTrace));
            }
        }

        /// <summary>
        /// Clear Outbox
        /// </summary>
        public void ClearOutbox()
        {
            DeleteAllFiles(DirectoryType.OutBox);
        }

        /// <summary>
        /// Clear Inbox
        /// </summary>
        public void ClearInbox()
        {
            DeleteAllFiles(DirectoryType.InBox);
        }

        /// <summary>
        /// Use or not compression on files
        /// </summary>
        /// <param name="useCompression">True to compress, False to not compress</param>
        public void Compression(Boolean useCompression)
        {
            // Takes effect on the next SendFile or SendFileInformation call; OpenCommunication
            // sets it back to false.
            _UseCompression = useCompression;
        }

        /// <summary>
        /// Get last message of RenleTro / eVMS
        /// </summary>
        /// <returns>Message</returns>
        public String GetLastMessage()
        {
            return _LastMessage;
        }

        /// <summary>
        /// Select GPRS (2) or GTSM (1) connection to send files
        /// </summary>
        /// <param name="txProtocol">MHD_TX_GSM = 1, MDH_TX_GPRS = 2</param>
        public void TxProtocol(Int32 txProtocol)
        {
            // The integer is cast without a check, so any value is accepted and passed on to
            // BT_SendFile.
            _TxProtocol = (Tx)txProtocol;
        }

        /// <summary>
        /// Clear RenleTro
        /// </summary>
        public void Clear()
        {
            try
            {
                // The reset is sent only after the file-system clear is acknowledged without a
                // timeout.
                if (BT_Clear())
                {
                    BT_Reset();
                }
            }
            catch (Exception e)
            {
                WriteMessage(String.Format("Error Clearing: {0} {1}", e.Message, e.StackTrace));
            }
        }

        /// <summary>
        /// Set the refresh status interval (not used)
        /// </summary>
        /// <param name="interval">Not used</param>
        public void SetRefreshStatusInterval(Int32 interval)
        {

        }


        /// <summary>
        /// Get the firmware version of RenleTro
        /// </summary>
        /// <returns>Firmware version</returns>
        public String GetFirmwareVersion()
        {
            // A fixed answer; the unit is not queried.
            return "Not supported";
        }


        /// <summary>
        /// Get the clear status of RenleTro
        /// </summary>
        /// <returns>Clear status</returns>
        public String GetClearStatus()
        {
            return "Not supported";
        }

        /// <summary>
        /// Get the inbox file count
        /// </summary>
        /// <returns>Integer value of the file count</returns>
        public Int32 GetInboxFileCount()
        {
            // A fixed answer; the unit is not queried.
            return -1;
        }

        /// <summary>
        /// Get the oubox file count
        /// </summary>
        /// <returns>Integer value of the file count</returns>
        public Int32 GetOutboxFileCount()
        {
            return -1;
        }

        /// <summary>
        /// Clear RenleTro
        /// </summary>
        /// <returns>True when successful, False when not</returns>
        private Boolean BT_Clear()
        {
            try
            {
                WriteMessage(String.Format("BT_Clear"));
                // Sent as a raw TLink message rather than as a BT command, so its reply arrives
                // through OnTLinkResponseReceive under the name SYS_CLEAR_FS.
                TLinkMessage msg = TLinkMessage.generateTLinkMessage("SYS_CLEAR_FS");

                if (RenleTro == null)
                {
                    WriteMessage(String.Format("RenleTro not initialized"));
                    return false;
                }

                // Sets the library's Timeout to 60 before sending, larger than the 15 used by the
                // status requests; a reply that times out is reported through TLinkTimeout.
                RenleTro.Timeout = 60;

                while (IsWaitingForResponse()) Wait();
                // The flag goes down only after pending BT commands have finished and before the
                // send, so a fast reply cannot be missed; while it is down, BT command methods
                // wait.
                ACK_Clear = false;
                if (RenleTro.send(msg.generatePayloadWithoutMessage()))
                {
                    Stopwatch timer = new Stopwatch();
                    timer.Start();
                    int lastSeconds = 0;
                    // This loop has no limit of its own and ends only when OnTLinkResponseReceive
                    // sees a SYS_CLEAR_FS reply. A log line is written about once a second,
                    // because lastSeconds raises the threshold by 1000 ms after each line.
                    while (!ACK_Clear)
                    {
                        if (timer.ElapsedMilliseconds > lastSeconds * 1000)
                        {
                            WriteMessage(String.Format("BT_Clear waiting for ack {0}", timer.Elapsed));
                            lastSeconds++;
                        }
                        Wait();
                    }
                    timer.Stop();

                    // After the wait, TLinkTimeout holds the Timeout value of the latest TLink
                    // response, and that value decides success.
                    if (!TLinkTimeout)
                    {
                        return true;
                    }
                    else
                    {
                        WriteMessage(String.Format("BT_Clear Timeout ({0})", RenleTro.getLastError()));
                        return false;
                    }

                }
                else
                {
                    // Raised again when the send is refused, so the pending-request checks do not
                    // hold up later calls.
                    ACK_Clear = true;
                    WriteMessage(String.Format("BT_Clear Rejected ({0})", RenleTro.getLastError()));
                    return false;
                }
            }
            catch (Exception e)
            {
                ACK_Clear = true;
                WriteMessage(String.Format("Error in BT_Clear: {0} {1}", e.Message, e.StackTrace));
                return false;
            }
        }

        /// <summary>
        /// Reset RenleTro
        /// </summary>
        /// <returns>True when successful, False when not</returns>
        private Boolean BT_Reset()
        {
            try
            {
                WriteMessage(String.Format("BT_Reset"));
                // Same send-and-wait pattern as BT_Clear, released by an FRW_RESET reply.
                TLinkMessage msg = TLinkMessage.generateTLinkMessage("FRW_RESET");

                if (RenleTro == null)
                {
                    WriteMessage(String.Format("RenleTro not initialized"));
                    return false;
                }
                RenleTro.Timeout = 60;

                while (IsWaitingForResponse()) Wait();
                ACK_Reset = false;
                if (RenleTro.send(msg.generatePayloadWithoutMessage()))
                {
                    Stopwatch timer = new Stopwatch();
                    timer.Start();
                    int lastSeconds = 0;
                    while (!ACK_Reset)
                    {
                        if (timer.ElapsedMilliseconds > lastSeconds * 1000)
                        {
                            WriteMessage(String.Format("BT_Reset waiting for ack {0}", timer.Elapsed));
                            lastSeconds++;
                        }
                        Wait();
                    }
                    timer.Stop();

                    if (!TLinkTimeout)
                    {
                        return true;
                    }
                    else
                    {
                        WriteMessage(String.Format("BT_Reset Timeout ({0})", RenleTro.getLastError()));
                        return false;
                    }
                }
                else
                {
                    ACK_Reset = true;
                    WriteMessage(String.Format("BT_Reset Rejected ({0})", RenleTro.getLastError()));
                    return false;
                }
            }
            catch (Exception e)
            {
                ACK_Reset = true;
                WriteMessage(String.Format("Error in BT_Reset: {0} {1}", e.Message, e.StackTrace));
                return false;
            }

        }


        /// <summary>
        /// Event to get the Receive Command of RenleTro
        /// </summary>
        /// <param name="e">Arguments of command</param>
        static void OnReveiveRenleTroCommand(BTCommandArgs e)
        {
            // For each reply the payload and ResponseStatus are stored before the ACK flag is
            // raised, so a method that sees its flag up can read them at once.
            WriteMessage("OnReceiveRenleTroCommand " + e.btCommand);
            // Commands not listed below are only logged and raise no flag.
            switch (e.btCommand)
            {
                case BTCommand.CommandFindFile:
                    ResponseStatus = e.commandStatus;
                    ACK_Find = true;
                    break;
                case BTCommand.CommandFindAll:
                    // Cleared first, so a reply that is not accepted leaves null rather than a
                    // list from an earlier request.
                    STA_FindAll = null;
                    if (e.commandStatus == BTCommandStatus.CommandStatusAccepted)
                    {
                        STA_FindAll = e.listFindAll;
                    }
                    ResponseStatus = e.commandStatus;
                    ACK_FindAll = true;
                    break;
                case BTCommand.CommandUploadFile:
                    STA_Upload = null;
                    if (e.commandStatus == BTCommandStatus.CommandStatusAccepted)
                    {
                        // Only the first entry is kept; an accepted reply with an empty list
                        // leaves STA_Upload null, and BT_Upload returns that null.
                        if (e.listFindAll.Count > 0)
                        {
                            STA_Upload = e.listFindAll[0];
                        }
                    }
                    ResponseStatus = e.commandStatus;
                    ACK_Upload = true;
                    break;
                case BTCommand.CommandGetFile:
                    ResponseStatus = e.commandStatus;
                    ACK_Download = true;
                    break;
                case BTCommand.CommandDeleteFile:
                    ResponseStatus = e.commandStatus;
                    ACK_Delete = true;
                    break;
                case BTCommand.CommandFileTransmitted:
                    ResponseStatus = e.commandStatus;
                    ACK_SendFile = true;
                    break;
                case BTCommand.CommandClearMemory:
                    ResponseStatus = e.commandStatus;
                    ACK_ClearMemory = true;
                    break;
                case BTCommand.CommandQueryStatus:
                    STA_GetVesselStatus = null;
                    if (e.commandStatus == BTCommandStatus.CommandStatusAccepted)
                    {
                        STA_GetVesselStatus = e.vesselStatus;
                    }
                    ResponseStatus = e.commandStatus;
                    ACK_GetVesselStatus = true;
                    break;
                case BTCommand.CommandQueryStatusTraker:
                    STA_GetTrakerStatus = null;
                    if (e.commandStatus == BTCommandStatus.CommandStatusAccepted)
                    {
                        STA_GetTrakerStatus = e.trakerStatus;
                    }
                    ResponseStatus = e.commandStatus;
                    ACK_GetTrakerStatus = true;
                    break;
                case BTCommand.CommandQueryStatusFile:
                    STA_GetCommunicationStatus = null;
                    if (e.commandStatus == BTCommandStatus.CommandStatusCommRejected)
                    {
                        STA_GetCommunicationStatus = e.communicationStatus;
                    }
                    ResponseStatus = e.commandStatus;
                    ACK_GetCommunicationStatus = true;
                    break;
            }
        }

        /// <summary>
        /// True only before the first status reply is processed; nothing in this class sets
        /// lastStatusUpdate back to null.
        /// </summary>
        private Boolean StatusUpdateRequired()
        {
            return (lastStatusUpdate == null);
        }

        /// <summary>
        /// Find a file on RenleTro
        /// </summary>
        /// <param name="Index"> File Index 1 to n, where n = number of files on RenleTro</param>
        /// <param name="DirectoryType"> InBox = 1, OutBox = 2</param>
        /// <returns>False when accepted or not sent, True when rejected by RenleTro</returns>
        private Boolean BT_Find(Int16 Index, DirectoryType DirectoryType)
        {
            try
            {
                WriteMessage(String.Format("Find File with Index {0}", Index));

                while (IsWaitingForTLinkResponse()) Wait();
                ACK_Find = false;
                // findFile only reports whether the request went out; the reply comes later
                // through OnReveiveRenleTroCommand, which raises ACK_Find.
                if (RenleTro.findFile(Index, DirectoryType))
                {
                    Stopwatch timer = new Stopwatch();
                    timer.Start();
                    int lastSeconds = 0;
                    while (!ACK_Find)
                    {
                        if (timer.ElapsedMilliseconds > lastSeconds * 1000)
                        {
                            WriteMessage(String.Format("BT_Find waiting for ack {0}", timer.Elapsed));
                            lastSeconds++;
                        }
                        Wait();
                    }
                    timer.Stop();

                    if (ResponseStatus == BTCommandStatus.CommandStatusAccepted ||
                        ResponseStatus == BTCommandStatus.CommandStatusCommRejected)
                    {
                        WriteMessage("Find File Accepted");
                        return (false);
                    }
                    else
                    {
                        WriteMessage(String.Format("Find File Rejected ({0})", RenleTro.getLastError()));
                        return (true);
                    }
                }
                else
                {
                    ACK_Find = true;
                    WriteMessage(String.Format("Find File Rejected ({0})", RenleTro.getLastError()));
                    return (false);
                }
            }
            catch (Exception e)
            {
                ACK_Find = true;
                WriteMessage(String.Format("Error in Find File: {0} {1}", e.Message, e.StackTrace));
                return (false);
            }
        }

        /// <summary>
        /// Find all files of a directory (InBox or OutBox)
        /// </summary>
        /// <param name="DirectoryType"> InBox = 1, OutBox = 2</param>
        /// <returns>List of files when successful, otherwise null</returns>
        private List<FindFileResponse> BT_FindAll(DirectoryType DirectoryType)
        {
            try
            {
                WriteMessage(String.Format("Find All Files"));

                // Cleared before the wait. A CommRejected reply passes the status check below but
                // still returns null, because the callback fills the list only for an accepted
                // reply.
                STA_FindAll = null;
                while (IsWaitingForTLinkResponse()) Wait();
                ACK_FindAll = false;
                if (RenleTro.findAllFiles(DirectoryType))
                {
                    Stopwatch timer = new Stopwatch();
                    timer.Start();
                    int lastSeconds = 0;
                    while (!ACK_FindAll)
                    {
                        if (timer.ElapsedMilliseconds > lastSeconds * 1000)
                        {
                            WriteMessage(String.Format("BT_FindAll waiting for ack {0}", timer.Elapsed));
                            lastSeconds++;
                        }
                        Wait();
                    }
                    timer.Stop();

                    if (ResponseStatus == BTCommandStatus.CommandStatusAccepted ||
                        ResponseStatus == BTCommandStatus.CommandStatusCommRejected)
                    {
                        WriteMessage("Find All Files Accepted");
                        return (STA_FindAll);
                    }
                    else
                    {
                        WriteMessage(String.Format("Find All Files Rejected ({0})", RenleTro.getLastError()));
                        return (null);
                    }
                }
                else
                {
                    ACK_FindAll = true;
                    WriteMessage(String.Format("Find All Files Rejected ({0})", RenleTro.getLastError()));
                    return (null);
                }
            }
            catch (Exception e)
            {
                ACK_FindAll = true;
                WriteMessage(String.Format("Error in Find All Files: {0} {1}", e.Message, e.StackTrace));
                return (null);
            }
        }


        /// <summary>
        /// Send data to RenleTro
        /// </summary>
        /// <param name="FileName">File name</param>
        /// <param name="FilePath">Path of the file</param>
        /// <param name="Recipient">Recipient of the file</param>
        /// <param name="Subject">Subject</param>
        /// <returns>Returns a FindFileResponse object when successful, otherwise returns null</returns>
        private FindFileResponse BT_Upload(String FileName, String FilePath, String Recipient, String Subject)
        {
            try
            {
                WriteMessage(String.Format("Upload File {0}\\{1} to {2} with Subject {3}", FilePath, FileName, Recipient, Subject));

                STA_Upload = null;
                while (IsWaitingForTLinkResponse()) Wait();
                ACK_Upload = false;
                // The local file name and folder are handed to the library; the unit's reply
                // carries the stored file record, which the callback keeps in STA_Upload.
                if (RenleTro.compressAndUploadFile(FileName, FilePath, Recipient, Subject, 1))
                {
                    Stopwatch timer = new Stopwatch();
                    timer.Start();
                    int lastSeconds = 0;
                    while (!ACK_Upload)
                    {
                        if (timer.ElapsedMilliseconds > lastSeconds * 1000)
                        {
                            WriteMessage(String.Format("BT_Upload waiting for ack {0}", timer.Elapsed));
                            lastSeconds++;
                        }
                        Wait();
                    }
                    timer.Stop();

                    if (ResponseStatus == BTCommandStatus.CommandStatusAccepted ||
                        ResponseStatus == BTCommandStatus.CommandStatusCommRejected)
                    {
                        WriteMessage("Upload Accepted");
                        return (STA_Upload);
                    }
                    else if (ResponseStatus == BTCommandStatus.CommandStatusTransBlocked)
                    {
                        // A TransBlocked reply triggers a cleanup of outbox entries whose attrib
                        // is 2 before the upload is tried again; if the outbox cannot be listed,
                        // null is returned with no retry.
                        List<FindFileResponse> files = BT_FindAll(DirectoryType.OutBox);
                        if (files != null)
                        {
                            for (Int32 i = 0; i < files.Count; i++)
                            {
                                UInt64 Key = files[i].key;
                                if (files[i].attrib == 2)
                                {
                                    // Each delete blocks for its own reply, and its result is not
                                    // checked before the retry.
                                    BT_Delete(Key, DirectoryType.OutBox);
                                }
                            }
                            WriteMessage(String.Format("Previously active transmission blocked message... RenleTro has been cleared. Reuploading file..."));
                            // The file is uploaded again once the blocking entries are gone, and
                            // the retried call's result is returned.
                            return (BT_Upload(FileName, FilePath, Recipient, Subject));
                        }
                        else
                        {
                            WriteMessage(String.Format("Upload Rejected and no files found ({0})", RenleTro.getLastError()));
                        }
                        return (null);
                    }
                    else
                    {

                        WriteMessage(String.Format("Upload Rejected    ({0})", RenleTro.getLastError()));
                        return (null);
                    }
                }
                else
                {
                    ACK_Upload = true;
                    WriteMessage(String.Format("Upload Rejected - No Upload({0})", RenleTro.getLastError()));
                    return (null);
                }
            }
            catch (Exception e)
            {
                ACK_Upload = true;
                WriteMessage(String.Format("Error in Upload: {0} {1}", e.Message, e.StackTrace));
                return (null);
            }
        }

        /// <summary>
        /// Download file from RenleTro
        /// </summary>
        /// <param name="Key">File Key</param>
        /// <param name="FileName">File Name</param>
        /// <param name="FilePath">File Destination Path</param>
        /// <param name="DirectoryType">InBox = 1, OutBox = 2</param>
        /// <param name="FileSize">File Size</param>
        /// <returns>True if success, False if not</returns>
        private Boolean BT_Download(UInt64 Key, String FileName, String FilePath, DirectoryType DirectoryType, UInt16 FileSize)
        {
            try
            {
                WriteMessage(String.Format("Download File {0}\\{1} with key {2}", FilePath, FileName, Key));

                while (IsWaitingForTLinkResponse()) Wait();
                ACK_Download = false;
                // FileSize is the UInt16 taken from the find-all record, so the type limits it to
                // 65535.
                if (RenleTro.downloadFile(Key, FileName, FilePath, DirectoryType, FileSize))
                {
                    Stopwatch timer = new Stopwatch();
                    timer.Start();
                    int lastSeconds = 0;
                    while (!ACK_Download)
                    {
                        if (timer.ElapsedMilliseconds > lastSeconds * 1000)
                        {
                            WriteMessage(String.Format("BT_Download waiting for ack {0}", timer.Elapsed));
                            lastSeconds++;
                        }
                        Wait();
                    }
                    timer.Stop();
                    
                    if (ResponseStatus == BTCommandStatus.CommandStatusAccepted ||
                        ResponseStatus == BTCommandStatus.CommandStatusCommRejected)
                    {
                        WriteMessage("Download Accepted");
                        return (true);
                    }
                    else
                    {
                        WriteMessage(String.Format("Download Rejected ({0})", RenleTro.getLastError()));
                        return (false);
                    }
                }
                else
                {
                    ACK_Download = true;
                    WriteMessage(String.Format("Download Rejected ({0})", RenleTro.getLastError()));
                    return (false);
                }
            }
            catch (Exception e)
            {
                ACK_Download = true;
                WriteMessage(String.Format("Error in Download: {0} {1}", e.Message, e.StackTrace));
                return (false);
            }
        }

        /// <summary>
        /// Delete file on RenleTro
        /// </summary>
        /// <param name="Key">File Key</param>
        /// <param name="DirectoryType">InBox = 1, OutBox = 2</param>
        /// <returns>True if success, False if not</returns>
        private Boolean BT_Delete(UInt64 Key, DirectoryType DirectoryType)
        {
            try
            {
                WriteMessage(String.Format("Delete File with key {0}", Key));

                while (IsWaitingForTLinkResponse()) Wait();
                ACK_Delete = false;
                // deleteFile only reports whether the request went out; ACK_Delete rises when the
                // CommandDeleteFile reply arrives.
                if (RenleTro.deleteFile(Key, DirectoryType))
                {
                    Stopwatch timer = new Stopwatch();
                    timer.Start();
                    int lastSeconds = 0;
                    while (!ACK_Delete)
                    {
                        if (timer.ElapsedMilliseconds > lastSeconds * 1000)
                        {
                            WriteMessage(String.Format("BT_Delete waiting for ack {0}", timer.Elapsed));
                            lastSeconds++;
                        }
                        Wait();
                    }
                    timer.Stop();

                    if (ResponseStatus == BTCommandStatus.CommandStatusAccepted ||
                        ResponseStatus == BTCommandStatus.CommandStatusCommRejected)
                    {
                        WriteMessage("Delete Accepted");
                        return (true);
                    }
                    else
                    {
                        WriteMessage(String.Format("Delete Rejected ({0})", RenleTro.getLastError()));
                        return (false);
                    }
                }
                else
                {
                    ACK_Delete = true;
                    WriteMessage(String.Format("Delete Rejected ({0})", RenleTro.getLastError()));
                    return (false);
                }
            }
            catch (Exception e)
            {
                ACK_Delete = true;
                WriteMessage(String.Format("Error in Delete: {0} {1}", e.Message, e.StackTrace));
                return (false);
            }
        }

        /// <summary>
        /// Send a file from RenleTro to the satelite
        /// </summary>
        /// <param name="Key">File Key</param>
        /// <param name="tx">Transmission protocol</param>
        /// <param name="FileSize">File Size</param>
        /// <returns>True if success, False if not</returns>
        private Boolean BT_SendFile(UInt64 Key, Tx tx, UInt16 FileSize)
        {
            try
            {
                WriteMessage(String.Format("SendFile with key {0} and Size {1}", Key, FileSize));

                while (IsWaitingForTLinkResponse()) Wait();
                ACK_SendFile = false;
                // The wait ends on the CommandFileTransmitted reply. Acceptance means the unit
                // took the request; transmission progress is read later with SendFileInformation.
                if (RenleTro.sendFile(Key, tx, FileSize))
                {
                    Stopwatch timer = new Stopwatch();
                    timer.Start();
                    int lastSeconds = 0;
                    while (!ACK_SendFile)
                    {
                        if (timer.ElapsedMilliseconds > lastSeconds * 1000)
                        {
                            WriteMessage(String.Format("BT_SendFile waiting for ack {0}", timer.Elapsed));
                            lastSeconds++;
                        }
                        Wait();
                    }
                    timer.Stop();

                    if (ResponseStatus == BTCommandStatus.CommandStatusAccepted ||
                        ResponseStatus == BTCommandStatus.CommandStatusCommRejected)
                    {
                        WriteMessage("SendFile Accepted");
                        return (true);
                    }
                    else
                    {
                        WriteMessage(String.Format("SendFile Rejected ({0}) {1}", RenleTro.getLastError(), ResponseStatus));
                        return (false);
                    }
                }
                else
                {
                    ACK_SendFile = true;
                    WriteMessage(String.Format("SendFile Rejected ({0})", RenleTro.getLastError()));
                    return (false);
                }
            }
            catch (Exception e)
            {
                ACK_SendFile = true;
                WriteMessage(String.Format("Error in SendFile: {0} {1}", e.Message, e.StackTrace));
                return (false);
            }
        }

        /// <summary>
        /// Clear RenleTro memory
        /// </summary>
        /// <param name="DirectoryType">InBox = 1, OutBox = 2</param>
        /// <returns>True if success, False if not</returns>
        private Boolean BT_ClearMemory(DirectoryType DirectoryType)
        {
            try
            {
                WriteMessage(String.Format("Clear Memory"));

                while (IsWaitingForTLinkResponse()) Wait();
                ACK_ClearMemory = false;
                // Clears the given mailbox on the unit; DeleteAllFiles still lists and deletes any
                // files left afterwards.
                if (RenleTro.clearMemory(DirectoryType))
                {
                    Stopwatch timer = new Stopwatch();
                    timer.Start();
                    int lastSeconds = 0;
                    while (!ACK_ClearMemory)
                    {
                        if (timer.ElapsedMilliseconds > lastSeconds * 1000)
                        {
                            WriteMessage(String.Format("BT_ClearMemory waiting for ack {0}", timer.Elapsed));
                            lastSeconds++;
                        }
                        Wait();
                    }
                    timer.Stop();

                    if (ResponseStatus == BTCommandStatus.CommandStatusAccepted ||
                        ResponseStatus == BTCommandStatus.CommandStatusCommRejected)
                    {
                        WriteMessage("Clear Memory Accepted");
                        return (true);
                    }
                    else
                    {
                        WriteMessage(String.Format("Clear Memory Rejected ({0})", RenleTro.getLastError()));
                        return (false);
                    }
                }
                else
                {
                    ACK_ClearMemory = true;
                    WriteMessage(String.Format("Clear Memory Rejected ({0})", RenleTro.getLastError()));
                    return (false);
                }
            }
            catch (Exception e)
            {
                ACK_ClearMemory = true;
                WriteMessage(String.Format("Error in Clear Memory: {0} {1}", e.Message, e.StackTrace));
                return (false);
            }
        }

        /// <summary>
        /// Get Vessel Status from RenleTro
        /// </summary>
        /// <returns>Returns an VesselStatus object when successful, otherwise returns null</returns>
        private VesselStatus BT_GetVesselStatus()
        {
            try
            {
                STA_GetVesselStatus = null;
                ACK_GetVesselStatus = false;
                while (IsWaitingForTLinkResponse()) Wait();
                if (RenleTro.getVesselStatus())
                {
                    Stopwatch timer = new Stopwatch();
                    timer.Start();
                    int lastSeconds = 0;
                    while (!ACK_GetVesselStatus)
                    {
                        if (timer.ElapsedMilliseconds > lastSeconds * 1000)
                        {
                            WriteMessage(String.Format("BT_GetVesselStatus waiting for ack {0}", timer.Elapsed));
                            lastSeconds++;
                        }
                        Wait();
                    }
                    timer.Stop();

                    if (ResponseStatus == BTCommandStatus.CommandStatusAccepted ||
                        ResponseStatus == BTCommandStatus.CommandStatusCommRejected)
                    {
                        // A CommRejected reply passes this check, but STA_GetVesselStatus stays
                        // null in that case, so callers get null either way.
                        return (STA_GetVesselStatus);
                    }
                    else
                    {
                        WriteMessage(String.Format("Get Vessel Status Rejected ({0})", RenleTro.getLastError()));
                        return (null);
                    }
                }
                else
                {
                    ACK_GetVesselStatus = true;
                    WriteMessage(String.Format("Get Vessel Status Rejected ({0})", RenleTro.getLastError()));
                    return (null);
                }
            }
            catch (Exception e)
            {
                ACK_GetVesselStatus = true;
                WriteMessage(String.Format("Error in Get Vessel Status: {0} {1}", e.Message, e.StackTrace));
                return (null);
            }
        }

        /// <summary>
        /// Get RenleTro Status
        /// </summary>
        /// <returns>Returns a TrakerStatus object when successful, otherwise returns null</returns>
        private TrakerStatus BT_GetTrakerStatus()
        {
            try
            {
                STA_GetTrakerStatus = null;
                while (IsWaitingForTLinkResponse()) Wait();
                ACK_GetTrakerStatus = false;
                // Same send-and-wait pattern; the reply's TrakerStatus is kept only when it is
                // accepted.
                if (RenleTro.getTrakerStatus())
                {
                    Stopwatch timer = new Stopwatch();
                    timer.Start();
                    int lastSeconds = 0;
                    while (!ACK_GetTrakerStatus)
                    {
                        if (timer.ElapsedMilliseconds > lastSeconds * 1000)
                        {
                            WriteMessage(String.Format("BT_GetTrakerStatus waiting for ack {0}", timer.Elapsed));
                            lastSeconds++;
                        }
                        Wait();
                    }
                    timer.Stop();

                    if (ResponseStatus == BTCommandStatus.CommandStatusAccepted ||
                        ResponseStatus == BTCommandStatus.CommandStatusCommRejected)
                    {
                        return (STA_GetTrakerStatus);
                    }
                    else
                    {
                        WriteMessage(String.Format("Get RenleTro Status Rejected ({0})", RenleTro.getLastError()));
                        return (null);
                    }
                }
                else
                {
                    ACK_GetTrakerStatus = true;
                    WriteMessage(String.Format("Get RenleTro Status Rejected ({0})", RenleTro.getLastError()));
                    return (null);
                }
            }
            catch (Exception e)
            {
                ACK_GetTrakerStatus = true;
                WriteMessage(String.Format("Error in Get RenleTro Status: {0} {1}", e.Message, e.StackTrace));
                return (null);
            }
        }

        /// <summary>
        /// Query Communication Status of a File on RenleTro
        /// </summary>
        /// <param name="Key">File Key</param>
        /// <param name="DirectoryType">InBox = 1, OutBox = 2</param>
        /// <returns>Returns a CommunicationStatus object when successful, otherwise returns null</returns>
        private CommunicationStatus BT_GetCommunicationStatus(UInt64 Key, DirectoryType DirectoryType)
        {
            try
            {
                WriteMessage(String.Format("BT_GetCommunicationStatus"));
                STA_GetCommunicationStatus = null;
                while (IsWaitingForTLinkResponse()) Wait();
                ACK_GetCommunicationStatus = false;
                // The key selects the file and DirectoryType the mailbox; sendError and
                // sendProgress in the reply drive SendFileInformation, ReceiveFile and the delete
                // methods.
                if (RenleTro.getCommunicationStatus(Key, DirectoryType))
                {
                    Stopwatch timer = new Stopwatch();
                    timer.Start();
                    int lastSeconds = 0;
                    while (!ACK_GetCommunicationStatus)
                    {
                        if (timer.ElapsedMilliseconds > lastSeconds * 1000)
                        {
                            WriteMessage(String.Format("BT_GetCommunicationStatus waiting for ack {0}", timer.Elapsed));
                            lastSeconds++;
                        }
                        Wait();
                    }
                    timer.Stop();

                    if (ResponseStatus == BTCommandStatus.CommandStatusAccepted ||
                        ResponseStatus == BTCommandStatus.CommandStatusCommRejected)
                    {
                        return (STA_GetCommunicationStatus);
                    }
                    else
                    {
                        WriteMessage(String.Format("Get Communication Status Rejected ({0})", RenleTro.getLastError()));
                        return (null);
                    }
                }
                else
                {
                    ACK_GetCommunicationStatus = true;
                    WriteMessage(String.Format("Get Communication Status Rejected ({0})", RenleTro.getLastError()));
                    return (null);
                }
            }
            catch (Exception e)
            {
                ACK_GetCommunicationStatus = true;
                WriteMessage(String.Format("Error in Get Communication Status: {0} {1}", e.Message, e.StackTrace));
                return (null);
            }
        }

        /// <summary>
        /// True while any of the ten BT command flags is down; the TLink methods wait on this
        /// before sending, so a TLink request waits for pending BT commands.
        /// </summary>
        private static bool IsWaitingForResponse()
        {
            return !ACK_ClearMemory ||
                    !ACK_Delete ||
                    !ACK_Download ||
                    !ACK_Find ||
                    !ACK_FindAll ||
                    !ACK_GetCommunicationStatus ||
                    !ACK_GetTrakerStatus ||
                    !ACK_GetVesselStatus ||
                    !ACK_SendFile ||
                    !ACK_Upload;
        }

        /// <summary>
        /// True while any of the four TLink flags is down; every BT_ command method waits on this
        /// before sending its request.
        /// </summary>
        private static bool IsWaitingForTLinkResponse()
        {
            return !ACK_InfModem ||
                   !ACK_InfStatus ||
                   !ACK_Clear ||
                   !ACK_Reset;
        }

        private Boolean BT_GetCommunicationSignals()
        {
            try
            {
                WriteMessage(String.Format("BT_GetCommunicationSignals"));
                // Asks for the status block; its reply, named INF_STATUS1 or INF_STATUS2, is
                // decoded into the cached signal fields by ProcessTLinkInfStatus.
                TLinkMessage msg = TLinkMessage.generateTLinkMessage("INF_STATUS1");

                if (RenleTro == null)
                {
                    return false;
                }
                // Uses the same Timeout of 15 as BT_RefreshSignals, shorter than the 60 used for
                // clear and reset.
                RenleTro.Timeout = 15;

                while (IsWaitingForResponse()) Wait();
                ACK_InfStatus = false;
                if (RenleTro.send(msg.generatePayloadWithoutMessage()))
                {
                    Stopwatch timer = new Stopwatch();
                    timer.Start();
                    int lastSeconds = 0;
                    while (!ACK_InfStatus)
                    {
                        if (timer.ElapsedMilliseconds > lastSeconds * 1000)
                        {
                            WriteMessage(String.Format("BT_GetCommunicationSignals waiting for ack {0}", timer.Elapsed));
                            lastSeconds++;
                        }
                        Wait();
                    }
                    timer.Stop();
                    // Success means the reply did not time out; the cache can still be unchanged
                    // if decoding failed, because ProcessTLinkInfStatus catches its own errors.
                    if (!TLinkTimeout)
                    {
                        return true;
                    }
                    else
                    {
                        WriteMessage(String.Format("Get communication signals Timeout ({0})", RenleTro.getLastError()));
                        return false;
                    }
                }
                else
                {
                    ACK_InfStatus = true;
                    WriteMessage(String.Format("Get communication signals Rejected ({0})", RenleTro.getLastError()));
                    return false;
                }
            }
            catch (Exception e)
            {
                ACK_InfStatus = true;
                WriteMessage(String.Format("Error in get communication signals  : {0} {1}", e.Message, e.StackTrace));
                return false;
            }
        }

        private Boolean BT_RefreshSignals()
        {
            try
            {
                WriteMessage(String.Format("BT_RefreshSignals"));
                // Sends INF_MODEM. RefreshStatus runs this before the status request, and the
                // INF_MODEM reply raises ACK_InfModem.
                TLinkMessage msg = TLinkMessage.generateTLinkMessage("INF_MODEM");

                if (RenleTro == null)
                {
                    WriteMessage(String.Format("RenleTro not initialized"));
                    return false;
                }
                RenleTro.Timeout = 15;

                while (IsWaitingForResponse()) Wait();
                ACK_InfModem = false;
                if (RenleTro.send(msg.generatePayloadWithoutMessage()))
                {
                    Stopwatch timer = new Stopwatch();
                    timer.Start();
                    int lastSeconds = 0;
                    while (!ACK_InfModem)
                    {
                        if (timer.ElapsedMilliseconds > lastSeconds * 1000)
                        {
                            WriteMessage(String.Format("BT_RefreshSignals waiting for ack {0}", timer.Elapsed));
                            lastSeconds++;
                        }
                        Wait();
                    }
                    timer.Stop();

                    if (!TLinkTimeout)
                    {
                        return true;
                    }
                    else
                    {
                        WriteMessage(String.Format("Refresh signals Timeout ({0})", RenleTro.getLastError()));
                        return false;
                    }
                }
                else
                {
                    ACK_InfModem = true;
                    WriteMessage(String.Format("Refresh signals Rejected ({0})", RenleTro.getLastError()));
                    return false;
                }
            }
            catch (Exception e)
            {
                ACK_InfModem = true;
                WriteMessage(String.Format("Error in RefreshSignals: {0} {1}", e.Message, e.StackTrace));
                return false;
            }
        }

        /// <summary>
        /// Wait of the response from RenleTro
        /// </summary>
        private void Wait()
        {
            // Blocks the calling thread. Every wait loop polls in this 100 ms step, so a reply is
            // noticed up to about 100 ms after it arrives.
            Thread.Sleep(100);
        }

        /// <summary>
        /// Write a debug message to any listener
        /// </summary>
        /// <param name="Message">Message</param>
        static void WriteMessage(String Message)
        {
            try
            {
                // Every message goes to NLog at Error level, routine ones included, and then
                // becomes the text that GetLastMessage returns.
                logger.Error(Message);
                _LastMessage = Message;
            }
            catch(Exception e)
            {
                logger.Error(e.Message);
            }
        }

        private void DeleteAllFiles(DirectoryType DirectoryType)
        {
            try
            {
                // The clear-memory result is not checked; any files the unit still lists
                // afterwards are then deleted one by one.
                BT_ClearMemory(DirectoryType);
                List<FindFileResponse> fileInfo = BT_FindAll(DirectoryType);
                if (fileInfo != null)
                {
                    for (Int32 FileIndex = 0; FileIndex < fileInfo.Count; FileIndex++)
                    {
                        UInt64 Key = fileInfo[FileIndex].key;
                        CommunicationStatus communicationStatus = BT_GetCommunicationStatus(Key, DirectoryType);
                        // Only files whose status reads OK are deleted; all others stay in the
                        // mailbox.
                        if (communicationStatus != null && communicationStatus.sendError == CommunicationStatus.CommunicationError.OK)
                        {
                            BT_Delete(Key, DirectoryType);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                WriteMessage(String.Format("Error in Delete All Files: {0} {1}", e.Message, e.StackTrace));
            }
        }

        /// <summary>
        /// Compress XML file
        /// </summary>
        private static bool Compress(String inFileName, String outFileName)
        {
            // The dictionary file sits next to the assembly. Every element below its root becomes
            // an entry, with the element name as key and its text as value; ToDictionary throws on
            // a repeated element name.
            String xmlDictionaryPath = Path.Combine(GetAssemblyDirectory(), "GlobalDictionary.xml");

            XDocument doc = XDocument.Load(xmlDictionaryPath);
            var query = doc.Root.DescendantNodes().OfType<XElement>();
            var dictionary = query.ToDictionary(n => n.Name.ToString(), n => n.Value);

            string text = "";

            // The whole input is read into memory; StreamReader decodes it as UTF-8 unless a
            // byte-order mark says otherwise.
            using (StreamReader sr = new StreamReader(inFileName))
            {
                text = sr.ReadToEnd();
            }

            // Each pass swaps dictionary values for their keys in braces: first in set places
            // (quoted values, attribute names, start, empty and end tags), then anywhere else. For
            // an entry keyed a1 with value Vessel, "<Vessel>" becomes "<{a1}>" and " Vessel="
            // becomes " {a1}=".
            string stringText = dictionary.Aggregate(text, (current, value) => current.Replace("\"" + value.Value + "\"", "\"{" + value.Key + "}\""));
            stringText = dictionary.Aggregate(stringText, (current, value) => current.Replace(" " + value.Value + "=", " {" + value.Key + "}="));
            stringText = dictionary.Aggregate(stringText, (current, value) => current.Replace("<" + value.Value + " ", "<{" + value.Key + "} "));
            stringText = dictionary.Aggregate(stringText, (current, value) => current.Replace("<" + value.Value + ">", "<{" + value.Key + "}>"));
            stringText = dictionary.Aggregate(stringText, (current, value) => current.Replace("<" + value.Value + "/>", "<{" + value.Key + "}/>"));
            stringText = dictionary.Aggregate(stringText, (current, value) => current.Replace("</" + value.Value + ">", "</{" + value.Key + "}>"));
            // This last pass also replaces text inside longer words, and when one value contains
            // another the result depends on the order in which the dictionary is walked.
            stringText = dictionary.Aggregate(stringText, (current, value) => current.Replace(value.Value, "{" + value.Key + "}"));

            // Encoding.ASCII writes any non-ASCII character as a question mark.
            byte[] bytes = Encoding.ASCII.GetBytes(stringText);
            // FileMode.Create overwrites an existing output file.
            using (FileStream fs = new FileStream(outFileName, FileMode.Create))
            {
                fs.Write(bytes, 0, bytes.Length);
            }

            // Returns whether the output file exists after writing; SendFile does not use this
            // value.
            return (File.Exists(outFileName));
        }

        /// <summary>
        /// Decompress XML file
        /// </summary>
        private static bool Decompress(String inFileName, String outFileName)
        {
            return Decompress(inFileName, outFileName, false);
        }

        private static bool IsPlainFileName(String fileName)
        {
            // Rejects null or empty names, names holding any character from
            // GetInvalidFileNameChars (which always includes '/'), and the names "." and "..". For
            // example, "A.DAT" passes while "../A.DAT" fails.
            return !String.IsNullOrEmpty(fileName) &&
                   fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
                   fileName != "." &&
                   fileName != "..";
        }

        private static string GetAssemblyDirectory()
        {
            if (assemblyDirectory == null)
            {
                // CodeBase is a URI; UriBuilder and UnescapeDataString turn it into a local path,
                // so a folder name escaped as %20 comes back with a space. The directory part is
                // cached for later calls.
                string codeBase = Assembly.GetExecutingAssembly().CodeBase;
                UriBuilder uri = new UriBuilder(codeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                assemblyDirectory = Path.GetDirectoryName(path);
            }
            return assemblyDirectory;
        }

        private static bool Decompress(String inFileName, String outFileName, Boolean isLzmaCompressed)
        {
            String xmlDictionaryPath = Path.Combine(GetAssemblyDirectory(), "GlobalDictionary.xml");

            // Same dictionary load as Compress; the keys must match those used when the file was
            // compressed, or braced keys are left in the output.
            XDocument doc = XDocument.Load(xmlDictionaryPath);
            var query = doc.Root.DescendantNodes().OfType<XElement>();
            var dictionary = query.ToDictionary(n => n.Name.ToString(), n => n.Value);

            byte[] file;
            // FileMode.Open throws when the file is missing; the exception reaches the caller,
            // where ReceiveFile's catch handles it.
            using (FileStream fs = new FileStream(inFileName, FileMode.Open))
            {
                file = new byte[fs.Length];
                fs.Read(file, 0, file.Length);
            }

            if (file != null)
            {
                String data = "";
                // LZMA data is unpacked with SevenZipHelper before the key swap; plain .DAT data
                // is decoded as ASCII directly.
                if (isLzmaCompressed)
                {
                    byte[] decompressBytes = SevenZipHelper.Decompress(file);
                    data = Encoding.ASCII.GetString(decompressBytes);
                }
                else
                {
                    data = Encoding.ASCII.GetString(file);
                }
                // The passes mirror Compress in the same order, turning each braced key back into
                // its value; for the a1 entry, "<{a1}>" becomes "<Vessel>".
                string stringData = dictionary.Aggregate(data, (current, value) => current.Replace("\"{" + value.Key + "}\"", "\"" + value.Value + "\""));
                stringData = dictionary.Aggregate(stringData, (current, value) => current.Replace(" {" + value.Key + "}=", " " + value.Value + "="));
                stringData = dictionary.Aggregate(stringData, (current, value) => current.Replace("<{" + value.Key + "} ", "<" + value.Value + " "));
                stringData = dictionary.Aggregate(stringData, (current, value) => current.Replace("<{" + value.Key + "}>", "<" + value.Value + ">"));
                stringData = dictionary.Aggregate(stringData, (current, value) => current.Replace("<{" + value.Key + "}/>", "<" + value.Value + "/>"));
                stringData = dictionary.Aggregate(stringData, (current, value) => current.Replace("</{" + value.Key + "}>", "</" + value.Value + ">"));
                stringData = dictionary.Aggregate(stringData, (current, value) => current.Replace("{" + value.Key + "}", value.Value));

                // Overwrites any existing file, since append is false, and writes ASCII text
                // through a 1024-character buffer.
                using (TextWriter sw = new StreamWriter(outFileName, false, Encoding.ASCII, 1024))
                {
                    sw.Write(stringData);
                }
            }

            return (File.Exists(outFileName));
        }

        /// <summary>
        /// Event to get the Result from RenleTro AT commands
        /// </summary>
        /// <param name="resp">Responses from RenleTro</param>
        private static void OnTLinkResponseReceive(ResponseArgs resp)
        {
            try
            {
                WriteMessage("OnTLinkResponseReceive " + resp + " " + (resp.Response != null ? resp.Response.Name : "response == null"));
                // TLinkTimeout is set before any flag is raised, so a method leaving its wait loop
                // reads the timeout state of this response.
                TLinkTimeout = resp.Timeout;

                if (resp.Response != null)
                {
                    switch (resp.Response.Name)
                    {
                        case "INF_STATUS1":
                        case "INF_STATUS2":
                            ACK_InfStatus = true;
                            // The flag is raised even on a timeout so the waiter can leave its
                            // loop; the payload is decoded only for a real reply.
                            if (!TLinkTimeout)
                            {
                                ProcessTLinkInfStatus(resp.Response);
                            }
                            break;
                        case "INF_MODEM":
                            ACK_InfModem = true;
                            if (!TLinkTimeout)
                            {
                                ProcessTLinkInfModem(resp.Response);
                            }
                            break;
                        // Reset and clear replies carry nothing to decode; they only release
                        // BT_Reset and BT_Clear.
                        case "FRW_RESET":
                            ACK_Reset = true;
                            break;
                        case "SYS_CLEAR_FS":
                            ACK_Clear = true;
                            break;
                        // Other names are only logged and raise no flag.
                        default:
                            WriteMessage("OnTLinkResponseReceive " + resp.Response.Name);
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                WriteMessage(String.Format("Error in OnTLinkResponseReceive: {0} {1}", e.Message, e.StackTrace));
            }
        }

        /// <summary>
        ///  Decode tlink message form RenleTro
        /// </summary>
        /// <param name="msg">TLink message</param>
        private static void ProcessTLinkInfStatus(TLinkMessage msg)
        {
            try
            {
                // Set first, so even a reply that fails to decode stops the getters from starting
                // further refreshes.
                lastStatusUpdate = DateTime.Now;
                // The casts below unbox, so each element must hold exactly the cast type (Byte,
                // Int32 or UInt32). Any other type throws, and the catch logs it, leaving the
                // later fields unchanged.
                object[] data = msg.getDataFromMessage();
                UInt32 seconds = (UInt32)data[3];
                DateTime fixTime = (new DateTime(1980, 1, 6)) + new TimeSpan(0, 0, (Int32)seconds);
                double lon = (Int32)data[1];
                double lat = (Int32)data[2];

                lon = lon / Math.Pow(10, 7);
                lat = lat / Math.Pow(10, 7);
                // Bytes at indexes 4 and 5 hold the GSM and GPRS network codes, turned into text
                // by ParseGSMNetworkStatus.
                GSMNetworkStatus = ParseGSMNetworkStatus((Byte)data[4], false);
                GPRSNetworkStatus = ParseGSMNetworkStatus((Byte)data[5], true);
                SatelliteSignalLevel = (Byte)data[10];
                GSMSignalLevel = (Byte)data[7];
                // Bit 128 of the first byte sets BackupBattery and bit 16 sets ExternalPower. For
                // example, 0x90 (144) sets both, 0x10 sets only ExternalPower, and 0 clears both.
                Byte status = (Byte)data[0];
                if ((status & 128) == 128)
                {
                    BackupBattery = true;
                }
                else
                {
                    BackupBattery = false;
                }
                if ((status & 16) == 16)
                {
                    ExternalPower = true;
                }
                else
                {
                    ExternalPower = false;
                }
            }
            catch (Exception e)
            {
                WriteMessage(String.Format("Error in ProcessTLinkInfStatus: {0} {1}", e.Message, e.StackTrace));
            }
        }

        private static void ProcessTLinkInfModem(TLinkMessage msg)
        {
        }

        /// <summary>
        /// Convert status number to a readable message
        /// </summary>
        /// <param name="networkStatus">Network Status</param>
        /// <param name="gprs">True to use GPRS keywords, False for GSM keywords</param>
        /// <returns>Message</returns>
        static String ParseGSMNetworkStatus(Byte networkStatus, Boolean gprs)
        {
            try 
            {
                // The GSM or GPRS label appears only for codes 0 and 5. For example, (5, true)
                // gives "GPRS network roaming" and (1, true) gives "Local network login
                // successful".
                String Network = "GSM";

                if (gprs)
                {
                    Network = "GPRS";
                }

                switch (networkStatus)
                {
                    case 0x00:
                        return (Network + " network not available");
                    case 0x01:
                        return ("Local network login successful");
                    case 0x02:
                        return ("Searching");
                    case 0x03:
                        return ("Login denied");
                    case 0x04:
                        return ("Net unknown");
                    case 0x05:
                        return (Network + " network roaming");
                    case 0x06:
                        return ("GSM is not responding");
                    // Unknown codes give an empty string, which the getters return as is.
                    default:
                        return ("");
                }
            }
            catch (Exception e)
            {
                WriteMessage(String.Format("Error in ParseGSMNetworkStatus: {0} {1}", e.Message, e.StackTrace));
            }
            return "";
        }
    }
}
