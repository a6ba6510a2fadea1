/*
 * Wraps a serial link to a tracking unit and turns its callback-driven commands into blocking
 * calls. Each operation sets its own waiting flag, queues a lambda that sends the command, and
 * polls every 200 ms until BtCommandReceive or BtReceive, running on the link's callbacks, stores
 * the reply in a shared field and clears that flag. At most one command is on the link at a time:
 * WaitingForResponse gates PollQueue, and clearing it sends the next queued action. A one-shot
 * timer repeatedly refreshes modem and signal status. File transfers pass XML through a
 * dictionary-based text substitution, and received files can also be LZMA-unpacked.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Sydalix.Util.TrakerLibrary.BTLibrary;
using Sydalix.Util.TrakerLibrary.TLink;
using NLog;
using SevenZip.Compression.LZMA;

namespace eVMSLibrary
{
    public class RenleTroConnection
    {
        /// <summary>
        /// Every message goes through this logger from Log, at Error level whatever its content.
        /// </summary>
        private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Link timeout that PollQueue restores before every queued send, so a longer value set by
        /// Upload, Reset or SetPwd holds for that one command only.
        /// </summary>
        private const int DefaultTimeout = 15;
        private TrakerCOM _renleTro;
        /// <summary>
        /// The handler delegates are kept in fields so Disconnect can pass the very same instances
        /// to the remove calls that Connect passed to the add calls.
        /// </summary>
        private readonly TrakerCOM.OnBTCommandReceive _btCommandReceive;
        private readonly TrakerCOM.OnReceive _btReceive;
        private readonly PortEngine.OnReceiveRebootReponse _btReceiveRebootReponse;
        /// <summary>
        /// True while one command is on the link; it is the backing field of WaitingForResponse,
        /// which is how it must be changed so the queue keeps moving.
        /// </summary>
        private bool _waitingForResponse;
        /// <summary>
        /// One-shot timer: each callback disarms it and re-arms it in its finally block, so ticks
        /// never overlap.
        /// </summary>
        private readonly System.Threading.Timer _refreshStatusTimer;
        /// <summary>
        /// Milliseconds between refreshes; 0 turns the refresh off but keeps the timer ticking
        /// every 60000 ms.
        /// </summary>
        private int _refreshStatusTimerInterval;

        //Status variables
        private VesselStatus _vesselStatus;
        /// <summary>
        /// Each _waitingFor flag marks one kind of command as pending: set by the calling method,
        /// cleared by the response handler, by a failed send, or by Disconnect, and polled by the
        /// caller. A method that sets one of these flags returns its failure value at once when the
        /// flag is already set.
        /// </summary>
        private bool _waitingForVesselStatus;
        private bool _waitingForSendFile;
        private static string _assemblyDirectory;
        /// <summary>
        /// Status of the last BT command reply, shared by every BT command; each caller reads it
        /// right after its own flag clears.
        /// </summary>
        private BTCommandStatus _responseStatus;
        private bool _waitingForUpload;
        private FindFileResponse _uploadStatus;
        private bool _waitingForFindAll;
        private List<FindFileResponse> _findAllStatus;
        private bool _waitingForDelete;
        private bool _waitingForCommunicationStatus;
        private CommunicationStatus _communicationStatus;
        private bool _waitingForDownload;
        private bool _waitingForClear;
        private bool _waitingForFind;
        private TrakerStatus _trakerStatus;
        private bool _waitingForTrakerStatus;
        private bool _waitingForInfModem;
        /// <summary>
        /// Shared result of the last TLink request: set from each reply's Timeout in BtReceive, and
        /// set to true when a send fails or on Disconnect. GetCommunicationSignals, RefreshSignals,
        /// GetFirmwareVersion, Reset and SetPwd report success when it is false.
        /// </summary>
        private bool _tlinkTimeout;
        private bool _waitingForInfStatus;
        private bool _waitingForClearMemory;
        private bool _waitingForSetPwd;
        private bool _waitingForReset;
        private bool _waitingForFirmwareVersion;
        private string _gsmNetworkStatus;
        private string _gprsNetworkStatus;
        private int? _satelliteSignalLevel;
        private int? _gsmSignalLevel;
        private bool? _backupBattery;
        private bool? _externalPower;
        private string _frwVersion;
        private string _clearStatus;

        /// <summary>
        /// Setting false is what moves the queue: the setter calls PollQueue, so the handler that
        /// finishes one command also sends the next queued one, on the handler's own thread.
        /// </summary>
        private bool WaitingForResponse
        {
            get
            {
                return _waitingForResponse;
            }
            set
            {
                _waitingForResponse = value;

                Log(string.Format("WaitingForResponse = {0}", _waitingForResponse));

                if (!_waitingForResponse)
                {
                    PollQueue();
                }
            }
        }

        /// <summary>
        /// True only while a link object exists and reports its port open; a failed Connect leaves
        /// it false.
        /// </summary>
        public bool Connected
        {
            get { return _renleTro != null && _renleTro.isOpen(); }
        }

        /// <summary>
        /// Set only by Log calls with onlyToFile false, just before NewLog is raised, so
        /// subscribers read it inside their handler.
        /// </summary>
        public string LastMessage { get; private set; }

        public bool UseCompression { get; set; }

        /// <summary>
        /// Protocol passed to the unit's send-file command once the upload has succeeded.
        /// </summary>
        public Tx TxProtocol { get; set; }

        /// <summary>
        /// True while the background send started by SendFile(string, ...) runs; a further call
        /// meanwhile returns at once without starting another.
        /// </summary>
        public bool UploadingFile { get; set; }

        /// <summary>
        /// Key of the last file accepted for sending; SendFile resets it to 0 at the start, so 0
        /// means in progress, failed, or nothing sent yet.
        /// </summary>
        public ulong UploadedKey { get; set; }

        /// <summary>
        /// A new value only takes effect when the timer callback next re-arms, since it reads the
        /// field at that point.
        /// </summary>
        public int RefreshStatusInterval
        {
            get { return _refreshStatusTimerInterval; }
            set { _refreshStatusTimerInterval = value; }
        }

        /// <summary>
        /// Each status setter logs only on a real change, so the periodic refresh does not fill the
        /// log with repeated values.
        /// </summary>
        public string GsmNetworkStatus
        {
            get { return _gsmNetworkStatus; }
            set
            {
                if (_gsmNetworkStatus != value)
                {
                    _gsmNetworkStatus = value;
                    Log(string.Format("GsmNetworkStatus={0}", _gsmNetworkStatus));
                }
            }
        }

        public string GprsNetworkStatus
        {
            get { return _gprsNetworkStatus; }
            set
            {
                if (_gprsNetworkStatus != value)
                {
                    _gprsNetworkStatus = value;
                    Log(string.Format("GprsNetworkStatus={0}", _gprsNetworkStatus));
                }
            }
        }
        public int? SatelliteSignalLevel
        {
            get { return _satelliteSignalLevel; }
            set
            {
                if (_satelliteSignalLevel != value)
                {
                    _satelliteSignalLevel = value;
                    Log(string.Format("SatelliteSignalLevel={0}", _satelliteSignalLevel));
                }
            }
        }

        public int? GsmSignalLevel
        {
            get { return _gsmSignalLevel; }
            set
            {
                if (_gsmSignalLevel != value)
                {
                    _gsmSignalLevel = value;
                    Log(string.Format("GsmSignalLevel={0}", _gsmSignalLevel));
                }
            }
        }

        public bool? BackupBattery
        {
            get { return _backupBattery; }
            set
            {
                if (_backupBattery != value)
                {
                    _backupBattery = value;
                    Log(string.Format("BackupBattery={0}", _backupBattery));
                }
            }

        }

        public bool? ExternalPower
        {
            get { return _externalPower; }
            set
            {
                if (_externalPower != value)
                {
                    _externalPower = value;
                    Log(string.Format("ExternalPower={0}", _externalPower));
                }
            }
        }

        /// <summary>
        /// Progress text for ClearAndReboot: "Clearing", "SET_PWD", "Resetting", a failure text,
        /// the name of a reply, or "Rebooted" from the reboot callback.
        /// </summary>
        public string ClearStatus
        {
            get { return _clearStatus; }
            set
            {
                if (_clearStatus != value)
                {
                    _clearStatus = value;
                    Log("Clearstatus = " + _clearStatus);
                }
            }
        }
        /// <summary>
        /// Raised from Log for user-facing messages only; the text is in LastMessage.
        /// </summary>
        public event EventHandler NewLog;

        /// <summary>
        /// The delegate is copied first so a handler removed on another thread between the check
        /// and the call cannot cause a call on null.
        /// </summary>
        protected virtual void OnNewLog()
        {
            var handler = NewLog;

            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// _sendLock makes the WaitingForResponse check and the dequeue in PollQueue one step;
        /// _sendQueue holds sends waiting for the link to be free.
        /// </summary>
        private readonly object _sendLock = new object();
        private readonly ConcurrentQueue<Action> _sendQueue = new ConcurrentQueue<Action>();

        /// <summary>
        /// The timer is created with infinite due time, so no refresh runs until Connect arms it.
        /// </summary>
        public RenleTroConnection()
        {
            _btCommandReceive = BtCommandReceive;
            _btReceive = BtReceive;
            _btReceiveRebootReponse = BtReceiveRebootReponse;
            _refreshStatusTimer = new System.Threading.Timer(RefreshStatusTimerCallback, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Called when the unit reports a reboot; the version argument is not used here.
        /// </summary>
        private void BtReceiveRebootReponse(FrwVersion frwVersion)
        {
            Log("Rebooted");
            ClearStatus = "Rebooted";
        }

        /// <summary>
        /// Handles TLink replies. Each listed reply clears its own waiting flag and then
        /// WaitingForResponse, which releases the blocked caller and dispatches the next queued
        /// command. A reply with any other name is only logged and clears no flag.
        /// </summary>
        private void BtReceive(ResponseArgs resp)
        {
            // Stored before the switch so the caller sees the timeout state of this very reply
            // when its flag clears.
            _tlinkTimeout = resp.Timeout;

            Log(string.Format("<- Receive {0} timeout={1}", resp.Response != null ? resp.Response.Name : "null", resp.Timeout));

            if (resp.Response != null)
            {
                switch (resp.Response.Name)
                {
                    case "INF_STATUS1":
                    case "INF_STATUS2":
                        // On a timeout the signal values are blanked rather than left at their
                        // last readings.
                        if (!_tlinkTimeout)
                            ProcessTLinkInfStatus(resp.Response);
                        else
                            ResetSignalLevels();
                        _waitingForInfStatus = false;
                        WaitingForResponse = false;
                        break;

                    case "INF_MODEM":
                        if (!_tlinkTimeout)
                            ProcessTLinkInfModem(resp.Response);
                        _waitingForInfModem = false;
                        WaitingForResponse = false;
                        break;

                    case "FRW_RESET":
                        _waitingForReset = false;
                        WaitingForResponse = false;
                        break;

                    case "SYS_CLEAR_FS":
                        // The reply name becomes the ClearAndReboot progress text, here
                        // "SYS_CLEAR_FS".
                        ClearStatus = resp.Response.Name;
                        _waitingForClear = false;
                        WaitingForResponse = false;
                        break;

                    case "SET_PWD":
                        ClearStatus = resp.Response.Name;
                        _waitingForSetPwd = false;
                        WaitingForResponse = false;
                        break;

                    case "FRW_VERSION":
                        if (!_tlinkTimeout)
                            ProcessFirmwareVersion(resp.Response);
                        else
                            _frwVersion = string.Empty;
                        _waitingForFirmwareVersion = false;
                        WaitingForResponse = false;
                        break;

                    default:
                        Log("<- BtReceive " + resp.Response.Name);
                        break;
                }
            }
        }

        /// <summary>
        /// Null levels and empty status texts mark the values as unknown; used after a failed or
        /// timed-out refresh and at the start of ClearAndReboot.
        /// </summary>
        private void ResetSignalLevels()
        {
            SatelliteSignalLevel = null;
            GsmSignalLevel = null;
            GsmNetworkStatus = string.Empty;
            GprsNetworkStatus = string.Empty;
        }

        /// <summary>
        /// Formats the running firmware as major.minor.build followed by its build time in
        /// brackets, e.g. 2.4.17 [dd/MM/yyyy HH:mm:ss]. On any error the previous text stays and
        /// the exception is only logged.
        /// </summary>
        private void ProcessFirmwareVersion(TLinkMessage response)
        {
            try
            {
                FrwVersion version = new FrwVersion(response);
                this._frwVersion = version.RunningMajor.ToString() + "." + version.RunningMinor.ToString() + "." + version.RunningBuild.ToString() + " [" + version.RunningTime.ToString("dd/MM/yyyy HH:mm:ss") + "]";
            }
            catch (Exception ex)
            {
                Log(string.Format("ProcessFirmwareVersion exception {0}, {1}", ex.Message, ex.StackTrace));
            }
        }

        /// <summary>
        /// Reads the INF_STATUS payload by position: index 0 status bits, 4 and 5 GSM and GPRS
        /// network codes, 7 GSM signal, 10 satellite signal. A short payload or an element of
        /// another type throws and is logged; properties set before the failing index keep their
        /// new values, later ones their old ones.
        /// </summary>
        private void ProcessTLinkInfStatus(TLinkMessage tLinkMessage)
        {
            try
            {
                var data = tLinkMessage.getDataFromMessage();

                uint timestamp = (uint)data[3];
                var fixUtcTime = new DateTime(1980, 1, 6) + new TimeSpan(0, 0, (int)timestamp);

                // Coordinates arrive as integers scaled by 10^7, e.g. 123456789 becomes
                // 12.3456789.
                double longitude = (int)data[1] / Math.Pow(10, 7);
                double latitude = (int)data[2] / Math.Pow(10, 7);

                GsmNetworkStatus = ParseGsmNetworkStatus((byte)data[4], false);
                GprsNetworkStatus = ParseGsmNetworkStatus((byte)data[5], true);

                SatelliteSignalLevel = (byte)data[10];
                GsmSignalLevel = (byte)data[7];

                // Mask 128 gives BackupBattery and mask 16 ExternalPower; a status byte of 144
                // sets both true, 16 sets only ExternalPower.
                byte status = (byte)data[0];

                BackupBattery = (status & 128) == 128;
                ExternalPower = (status & 16) == 16;
            }
            catch (Exception exc)
            {
                Log(string.Format("ProcessTLinkInfStatus exception {0}, {1}", exc.Message, exc.StackTrace));
            }
        }

        /// <summary>
        /// Maps a network code to text. The GSM or GPRS label appears only in codes 0 and 5, code 6
        /// always names GSM, and unknown codes give an empty string. E.g. 0x05 with gprs true gives
        /// "GPRS network roaming", with gprs false "GSM network roaming".
        /// </summary>
        private string ParseGsmNetworkStatus(byte networkStatus, bool gprs)
        {
            try
            {
                const string gsm = "GSM";
                string gsmString = gprs ? "GPRS" : gsm;
                switch (networkStatus)
                {
                    case 0x00: return string.Format("{0} network not available", gsmString);
                    case 0x01: return "Local network login successful";
                    case 0x02: return "Searching";
                    case 0x03: return "Login denied";
                    case 0x04: return "Net unknown";
                    case 0x05: return string.Format("{0} network roaming", gsmString);
                    case 0x06: return string.Format("{0} is not responding", gsm);
                    default: return "";
                }
            }
            catch (Exception ex)
            {
                Log(string.Format("Error in ParseGSMNetworkStatus: {0} {1}", ex.Message, ex.StackTrace));
            }
            return "";
        }

        private void ProcessTLinkInfModem(TLinkMessage tLinkMessage)
        {

        }

        /// <summary>
        /// Handles BT command replies. Each case stores the payload only for the expected status,
        /// clears the command's waiting flag, then clears WaitingForResponse. COMMAND_NONE is
        /// ignored, and any command not listed throws on the link's callback thread.
        /// </summary>
        private void BtCommandReceive(BTCommandArgs resp)
        {
            // Kept in the shared field that the waiting caller reads after its flag clears.
            _responseStatus = resp.commandStatus;

            Log(string.Format("<- Receive {0} {1} {2}", resp.btCommand, resp.commandStatus, resp.commandStatus == BTCommandStatus.COMMAND_STATUS_REJECTED ? _renleTro.getLastError() : string.Empty));

            switch (resp.btCommand)
            {
                case BTCommand.COMMAND_UPLOAD:
                    _uploadStatus = null;
                    // A successful upload reply with an empty list still leaves null, which Upload
                    // then returns as its result.
                    if (_responseStatus == BTCommandStatus.COMMAND_STATUS_OK && resp.listFindAll.Count > 0)
                    {
                        _uploadStatus = resp.listFindAll[0];
                    }
                    _waitingForUpload = false;
                    WaitingForResponse = false;
                    break;

                case BTCommand.COMMAND_DOWNLOAD:
                    _waitingForDownload = false;
                    WaitingForResponse = false;
                    break;

                case BTCommand.COMMAND_FIND_ALL:
                    _findAllStatus = null;
                    if (_responseStatus == BTCommandStatus.COMMAND_STATUS_OK)
                    {
                        _findAllStatus = resp.listFindAll;
                    }
                    _waitingForFindAll = false;
                    WaitingForResponse = false;
                    break;

                case BTCommand.COMMAND_FIND:
                    _waitingForFind = false;
                    WaitingForResponse = false;
                    break;

                case BTCommand.COMMAND_SENDFILE:
                    _waitingForSendFile = false;
                    WaitingForResponse = false;
                    break;

                case BTCommand.COMMAND_DELETE:
                    _waitingForDelete = false;
                    WaitingForResponse = false;
                    break;

                case BTCommand.COMMAND_CLEAR_MEMORY:
                    _waitingForClearMemory = false;
                    WaitingForResponse = false;
                    break;

                case BTCommand.COMMAND_GET_VS:
                    _vesselStatus = null;
                    if (resp.commandStatus == BTCommandStatus.COMMAND_STATUS_OK)
                    {
                        _vesselStatus = resp.vesselStatus;
                    }
                    _waitingForVesselStatus = false;
                    WaitingForResponse = false;
                    break;

                case BTCommand.COMMAND_GET_TS:
                    _trakerStatus = null;
                    if (_responseStatus == BTCommandStatus.COMMAND_STATUS_OK)
                    {
                        _trakerStatus = resp.trakerStatus;
                    }
                    _waitingForTrakerStatus = false;
                    WaitingForResponse = false;
                    break;

                case BTCommand.COMMAND_GET_CS:
                    _communicationStatus = null;
                    // Unlike the other status queries this one accepts only EXECUTION_COMPLETED;
                    // an OK reply leaves _communicationStatus null.
                    if (resp.commandStatus == BTCommandStatus.COMMAND_STATUS_EXECUTION_COMPLETED)
                    {
                        _communicationStatus = resp.communicationStatus;
                    }
                    _waitingForCommunicationStatus = false;
                    WaitingForResponse = false;
                    break;

                case BTCommand.COMMAND_NONE:
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Does nothing when no link exists, so calling it twice is harmless.
        /// </summary>
        public void Disconnect()
        {
            if (_renleTro != null)
            {
                // Stops the periodic refresh; Connect arms it again.
                _refreshStatusTimer.Change(Timeout.Infinite, Timeout.Infinite);

                // The closed link reports nothing more here. The command in flight and the queued
                // ones end as rejected, so their callers stop waiting and the next link starts free.
                _renleTro.removeOnBTCommandReceiveEvent(_btCommandReceive);
                _renleTro.removeOnReceiveEvent(_btReceive);
                _renleTro.close();
                _renleTro = null;

                _sendQueue.Clear();
                _responseStatus = BTCommandStatus.COMMAND_STATUS_REJECTED;
                _tlinkTimeout = true;
                _waitingForVesselStatus = _waitingForSendFile = _waitingForUpload = _waitingForFindAll = _waitingForDelete = _waitingForCommunicationStatus = _waitingForDownload = false;
                _waitingForClear = _waitingForFind = _waitingForTrakerStatus = _waitingForInfModem = _waitingForInfStatus = _waitingForClearMemory = _waitingForSetPwd = _waitingForReset = _waitingForFirmwareVersion = false;
                // With the queue emptied and no link, the PollQueue call made by this setter sends
                // nothing.
                WaitingForResponse = false;
            }
        }

        /// <summary>
        /// Replaces any open link, registers the three handlers, then arms the timer with due time
        /// 0 so the first refresh tick runs at once. A failure while creating the link is only
        /// logged; check Connected afterwards.
        /// </summary>
        public void Connect(string comportNumber, int comportBaudRate, int refreshStatusInterval)
        {
            Log(string.Format("Connecting {0}, {1}, {2}", comportNumber, comportBaudRate, refreshStatusInterval));

            if (Connected)
            {
                Disconnect();
            }

            try
            {
                _renleTro = new TrakerCOM(comportNumber, comportBaudRate, -1, PortEngine.ConnectionType.COM);

                _renleTro.addOnBTCommandReceiveEvent(_btCommandReceive);
                _renleTro.addOnReceiveEvent(_btReceive);
                _renleTro.addOnReceiveRebootReponse(_btReceiveRebootReponse);

                // Also set before every queued send in PollQueue.
                _renleTro.Timeout = DefaultTimeout;
                _refreshStatusTimerInterval = refreshStatusInterval;

                _refreshStatusTimer.Change(0, Timeout.Infinite);
            }
            catch (Exception ex)
            {
                Log(string.Format("Connect exception {0}, {1}", ex.Message, ex.StackTrace));
            }

            Log(string.Format("Connected : {0}", Connected));
        }

        /// <summary>
        /// Disarms first and re-arms in finally, so a slow tick cannot overlap the next one and an
        /// exception still keeps the timer going. RefreshStatus itself returns at once and does its
        /// work on a task.
        /// </summary>
        private void RefreshStatusTimerCallback(object state)
        {
            _refreshStatusTimer.Change(Timeout.Infinite, Timeout.Infinite);

            try
            {
                Log(string.Format("RefreshStatusTimerCallback {0}", _refreshStatusTimerInterval));
                if (_refreshStatusTimerInterval > 0)
                {
                    RefreshStatus();
                }
            }
            finally
            {
                // With an interval of 0 the timer still ticks every 60000 ms but skips the
                // refresh, so a later nonzero interval is picked up within a minute.
                _refreshStatusTimer.Change(_refreshStatusTimerInterval == 0 ? 60000 : _refreshStatusTimerInterval, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Blocks until the unit lists the inbox. Returns -1 when the listing was rejected or
        /// another listing is pending, so 0 means a truly empty inbox.
        /// </summary>
        public int GetInboxFileCount()
        {
            var status = FindAll(DirectoryType.INBOX);

            if (status == null)
            {
                return -1;
            }

            return status.Count;
        }

        public int GetOutboxFileCount()
        {
            var status = FindAll(DirectoryType.OUTBOX);

            if (status == null)
            {
                return -1;
            }

            return status.Count;
        }
        /// <summary>
        /// Blocking query: null when disconnected, when another vessel status call is pending, or
        /// when the reply was not OK.
        /// </summary>
        public VesselStatus GetVesselStatus()
        {
            if (!Connected)
            {
                return null;
            }

            _vesselStatus = null;

            if (_waitingForVesselStatus)
            {
                return null;
            }

            Log("GetVesselStatus");

            _waitingForVesselStatus = true;

            Enqueue(() =>
            {
                Log("-> GetVesselStatus");
                _renleTro.getVesselStatus();
            });

            // There is no time limit of its own here: the flag clears only through the reply or
            // Disconnect.
            while (_waitingForVesselStatus)
            {
                Wait();
            }

            return _vesselStatus;
        }

        /// <summary>
        /// Fixed 200 ms step used by every blocking loop in this class.
        /// </summary>
        public void Wait()
        {
            Thread.Sleep(200);
        }

        /// <summary>
        /// Sleeps in 200 ms steps until the time has passed, so it rounds up: Wait(500) sleeps at
        /// 0, 200 and 400 ms and returns after about 600 ms.
        /// </summary>
        public void Wait(int milliseconds)
        {
            DateTime waitEndTime = DateTime.Now;
            while (waitEndTime.AddMilliseconds(milliseconds) > DateTime.Now)
            {
                Wait();
            }
        }

        /// <summary>
        /// Queues the send and tries to dispatch it at once; if a command is on the link, the send
        /// waits until that reply clears WaitingForResponse.
        /// </summary>
        private void Enqueue(Action action)
        {
            this._sendQueue.Enqueue(action);
            this.PollQueue();
        }

        /// <summary>
        /// Dispatches at most one queued action per call, holding the lock while it runs. The lock
        /// is reentrant, so an action whose send fails and clears WaitingForResponse dispatches the
        /// next action from inside this same call.
        /// </summary>
        private void PollQueue()
        {
            lock (this._sendLock)
            {
                Action action;
                // The null check matters after Disconnect. Actions queued while no connection
                // exists stay in the queue until a new one does.
                if (!this.WaitingForResponse && this._sendQueue.Count > 0 && this._renleTro != null && this._sendQueue.TryDequeue(out action))
                {
                    // Set before the action runs so a reply arriving on another thread during the
                    // send finds it already true and its clearing is not overwritten.
                    this.WaitingForResponse = true;
                    try
                    {
                        if (this._renleTro != null)
                        {
                            this._renleTro.Timeout = DefaultTimeout;
                        }
                        action();
                    }
                    catch (Exception exception)
                    {
                        Log(exception.Message + Environment.NewLine + exception.StackTrace);
                    }
                }
            }
        }

        /// <summary>
        /// With onlyToFile true, the default, the message only goes to the logger; with false it
        /// also becomes LastMessage and raises NewLog. An exception from a handler is caught and
        /// logged, so Log never throws to its callers.
        /// </summary>
        private void Log(string message, bool onlyToFile = true)
        {
            try
            {
                if (!onlyToFile)
                {
                    this.LastMessage = message;
                    this.OnNewLog();
                }
                logger.Error(message);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Starts the whole send on a background task and returns at once; watch UploadingFile and
        /// UploadedKey for the outcome. Steps: optional dictionary coding of an XML file, upload to
        /// the outbox, then the send command; when the send command fails the uploaded outbox entry
        /// is deleted again.
        /// </summary>
        internal void SendFile(string fileName, string filePath, string recipient, string subject)
        {
            if (this.UploadingFile)
            {
                return;
            }

            this.UploadingFile = true;
            Task.Factory.StartNew(() =>
            {
                try
                {
                    UploadedKey = 0;
                    // Only an XML file is coded: for another name the coded copy could take the
                    // original's own name and overwrite it.
                    if (this.UseCompression && fileName.ToUpper().Contains(".XML"))
                    {
                        // Name mapping example: "report.xml" becomes "REPORT.DAT", the whole name
                        // upper-cased, in the same folder.
                        this.Log(string.Format("Compressing file {0} to {1}", fileName, fileName.ToUpper().Replace(".XML", ".DAT")));
                        Compress(Path.Combine(filePath, fileName), Path.Combine(filePath, fileName.ToUpper().Replace(".XML", ".DAT")));
                        fileName = fileName.ToUpper().Replace(".XML", ".DAT");
                    }

                    this.Log(string.Format("Sending File {0}\\{1} to {2} with Subject {3}", filePath, fileName, recipient, subject));

                    // Blocks this task until the unit answers; returns the outbox entry with its
                    // key and size, or null.
                    var uploaded = this.Upload(fileName, filePath, recipient, subject);

                    if (uploaded != null)
                    {
                        if (this.SendFile(uploaded.key, this.TxProtocol, uploaded.fileSize))
                        {
                            UploadedKey = uploaded.key;
                        }
                        else
                        {
                            Delete(uploaded.key, DirectoryType.OUTBOX);
                        }
                    }
                    else
                    {
                        this.Log("Upload rejected " + this._renleTro?.getLastError());
                    }
                }
                catch (Exception exception)
                {
                    Log(string.Format("SendFile exception {0}, {1}", exception.Message, exception.StackTrace));
                }
                finally
                {
                    this.UploadingFile = false;
                }
            });
        }

        /// <summary>
        /// Sends an uploaded outbox entry by key and blocks for the reply; true only for OK or
        /// EXECUTION_COMPLETED, false at once when another send is pending.
        /// </summary>
        private bool SendFile(ulong key, Tx txProtocol, ushort fileSize)
        {
            this.Log(string.Format("SendFile({0}, {1}, {2}", key, txProtocol, fileSize));
            if (this._waitingForSendFile)
            {
                return false;
            }

            this._waitingForSendFile = true;

            Enqueue(() =>
            {
                this.Log("-> SendFile");
                if (!this._renleTro.sendFile(key, txProtocol, fileSize))
                {
                    this.Log("SendFile Rejected " + this._renleTro.getLastError(), false);
                    this._responseStatus = BTCommandStatus.COMMAND_STATUS_REJECTED;
                    this.WaitingForResponse = false;
                    this._waitingForSendFile = false;
                }
            });
            while (this._waitingForSendFile)
            {
                this.Wait();
            }

            if (this._responseStatus == BTCommandStatus.COMMAND_STATUS_OK || this._responseStatus == BTCommandStatus.COMMAND_STATUS_EXECUTION_COMPLETED)
            {
                this.Log("SendFile accepted", false);
                return true;
            }

            this.Log(string.Format("SendFile Rejected {0} {1}", this._renleTro?.getLastError(), this._responseStatus), false);

            return false;
        }

        /// <summary>
        /// Uploads a file to the outbox, blocks for the reply and returns the entry it reports. A
        /// BUSY reply starts a clean-up: outbox entries with attrib 2 are deleted and the upload is
        /// tried again by recursion, so a further BUSY repeats the clean-up. Null on rejection, on
        /// a pending upload, or when the outbox cannot be listed.
        /// </summary>
        private FindFileResponse Upload(string fileName, string filePath, string recipient, string subject)
        {
            this.Log(string.Format("Upload({0}, {1}, {2}, {3}", fileName, filePath, recipient, subject));

            if (this._waitingForUpload)
            {
                return null;
            }

            this._waitingForUpload = true;

            Enqueue(() =>
            {
                this.Log("-> CompressAndUploadFile");
                // Raised for this command only; PollQueue puts back DefaultTimeout before the next
                // send.
                this._renleTro.Timeout = 120;

                if (!this._renleTro.compressAndUploadFile(fileName, filePath, recipient, subject, 1))
                {
                    this.Log(string.Format("CompressAndUploadFile rejected {0}", this._renleTro.getLastError()), false);
                    this._responseStatus = BTCommandStatus.COMMAND_STATUS_REJECTED;
                    this._waitingForUpload = false;
                    this.WaitingForResponse = false;
                }
            });
            while (this._waitingForUpload)
            {
                this.Wait();
            }

            // OK or EXECUTION_COMPLETED in the shared status counts as accepted; the entry itself
            // was stored by BtCommandReceive.
            if (this._responseStatus == BTCommandStatus.COMMAND_STATUS_OK || this._responseStatus == BTCommandStatus.COMMAND_STATUS_EXECUTION_COMPLETED)
            {
                this.Log("Upload accepted", false);
                return this._uploadStatus;
            }
            else if (this._responseStatus == BTCommandStatus.COMMAND_STATUS_BUSY)
            {
                var outboxFiles = FindAll(DirectoryType.OUTBOX);
                if (outboxFiles != null)
                {
                    foreach (var outboxFile in outboxFiles)
                    {
                        if (outboxFile.attrib == 2)
                        {
                            Delete(outboxFile.key, DirectoryType.OUTBOX);
                        }
                    }
                    this.Log(string.Format("Previously active transmission blocked message... RenleTro has been cleared. Reuploading file..."));
                    return this.Upload(fileName, filePath, recipient, subject);
                }
                else
                {
                    this.Log(string.Format("Upload Rejected and no files found ({0})", this._renleTro?.getLastError()));
                }
            }
            else if (this._responseStatus == BTCommandStatus.COMMAND_STATUS_REJECTED)
            {
                this.Log(string.Format("Upload rejected {0}", this._renleTro?.getLastError()), false);
            }

            return null;
        }

        /// <summary>
        /// Lists the files in one directory of the unit and blocks for the reply. Returns the
        /// reply's list, or null on rejection or while another listing is pending; callers treat
        /// null as unknown, not as empty.
        /// </summary>
        private List<FindFileResponse> FindAll(DirectoryType directoryType)
        {
            this.Log(string.Format("FindAll({0})", directoryType));
            if (this._waitingForFindAll)
            {
                return null;
            }

            this._waitingForFindAll = true;

            Enqueue(() =>
            {
                this.Log("-> FindAllFiles");
                if (!this._renleTro.findAllFiles(directoryType))
                {
                    this.Log(string.Format("FindAllFiles rejected {0}", this._renleTro.getLastError()));
                    this._responseStatus = BTCommandStatus.COMMAND_STATUS_REJECTED;
                    this.WaitingForResponse = false;
                    this._waitingForFindAll = false;
                }
            });
            while (this._waitingForFindAll)
            {
                this.Wait();
            }

            if (this._responseStatus == BTCommandStatus.COMMAND_STATUS_OK || this._responseStatus == BTCommandStatus.COMMAND_STATUS_EXECUTION_COMPLETED)
            {
                this.Log("Find all files accepted");
                return this._findAllStatus;
            }

            this.Log("Find all files rejected " + this._renleTro?.getLastError());

            return null;
        }

        /// <summary>
        /// Deletes one entry by key and blocks for the reply; false when rejected or when another
        /// delete is pending.
        /// </summary>
        public bool Delete(ulong key, DirectoryType directoryType)
        {
            this.Log(string.Format("Delete file with key {0}", key));

            if (this._waitingForDelete)
            {
                return false;
            }

            this._waitingForDelete = true;

            Enqueue(() =>
            {
                this.Log("-> DeleteFile");
                if (!this._renleTro.deleteFile(key, directoryType))
                {
                    this.Log("DeleteFile rejected " + this._renleTro.getLastError(), false);
                    this._responseStatus = BTCommandStatus.COMMAND_STATUS_REJECTED;
                    this.WaitingForResponse = false;
                    this._waitingForDelete = false;
                }
            });
            while (this._waitingForDelete)
            {
                this.Wait();
            }

            if (this._responseStatus == BTCommandStatus.COMMAND_STATUS_OK || this._responseStatus == BTCommandStatus.COMMAND_STATUS_EXECUTION_COMPLETED)
            {
                this.Log("Delete accepted");
                return true;
            }

            this.Log("Delete rejected " + this._renleTro?.getLastError());

            return false;
        }

        /// <summary>
        /// Codes an XML file with the text dictionary GlobalDictionary.xml beside the assembly:
        /// each element there gives a key (its name) and a text (its value), and occurrences of the
        /// text become "{key}". Decompress applies the same passes in reverse. Returns whether the
        /// output file exists afterwards.
        /// </summary>
        private static bool Compress(string inFileName, string outFileName)
        {
            var xml = Path.Combine(GetAssemblyDirectory(), "GlobalDictionary.xml");
            var doc = XDocument.Load(xml);
            if (doc.Root != null)
            {
                var descendantNodes = doc.Root.DescendantNodes().OfType<XElement>();
                // Keys are element names, so a name occurring twice anywhere in the dictionary
                // makes ToDictionary throw. Nested elements count as well, and a parent's value is
                // the joined text of all its children.
                var dictionary = descendantNodes.ToDictionary(n => n.Name.ToString(), n => n.Value);

                var text = string.Empty;
                using (var reader = new StreamReader(inFileName))
                {
                    text = reader.ReadToEnd();
                }
                // Quoted values go first: with an entry <v1>Vessel</v1>, "Vessel" in quotes
                // becomes "{v1}".
                var result = dictionary.Aggregate(text, (current, value) => current.Replace("\"" + value.Value + "\"", "\"{" + value.Key + "}\""));

                // Then attribute names, start tags with attributes, plain start tags, empty tags
                // and end tags in turn, e.g. <Vessel name="x"> becomes <{v1} name="x"> and
                // </Vessel> becomes </{v1}>.
                result = dictionary.Aggregate(result, (current, value) => current.Replace(" " + value.Value + "=", " {" + value.Key + "}="));

                result = dictionary.Aggregate(result, (current, value) => current.Replace("<" + value.Value + " ", "<{" + value.Key + "} "));

                result = dictionary.Aggregate(result, (current, value) => current.Replace("<" + value.Value + ">", "<{" + value.Key + "}>"));

                result = dictionary.Aggregate(result, (current, value) => current.Replace("<" + value.Value + "/>", "<{" + value.Key + "}/>"));

                result = dictionary.Aggregate(result, (current, value) => current.Replace("</" + value.Value + ">", "</{" + value.Key + "}>"));

                // The plain pass replaces every occurrence still left, also inside longer words,
                // e.g. "Vessels" becomes "{v1}s".
                result = dictionary.Aggregate(result, (current, value) => current.Replace(value.Value, "{" + value.Key + "}"));

                // Written as ASCII, so any character outside it is stored as '?'.
                byte[] bytes = Encoding.ASCII.GetBytes(result);
                using (var stream = new FileStream(outFileName, FileMode.Create))
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            return File.Exists(outFileName);
        }

        /// <summary>
        /// Works out the folder of this assembly from its CodeBase URI once and caches it in a
        /// static field shared by Compress and Decompress.
        /// </summary>
        private static string GetAssemblyDirectory()
        {
            if (_assemblyDirectory == null)
            {
                string codeBase = Assembly.GetExecutingAssembly().CodeBase;
                var uri = new UriBuilder(codeBase);
                // Unescaping turns URI escapes such as %20 back into the characters of the path.
                string path = Uri.UnescapeDataString(uri.Path);

                _assemblyDirectory = Path.GetDirectoryName(path);
            }

            return _assemblyDirectory;
        }


        /// <summary>
        /// Polls the send state of an outbox entry and returns 1 for an error, 2 when the sequence
        /// completed, and 3 while still sending. The file name only appears in log text; with
        /// compression on it is mapped to its .DAT form to match the name that was sent.
        /// </summary>
        public int SendFileInformation(ulong key, string fileName)
        {
            if (this.UseCompression)
            {
                fileName = fileName.ToUpper().Replace(".XML", ".DAT");
            }

            this.Log(string.Format("SendFileInformation({0})", key));

            var communicationStatus = this.GetCommunicationStatus(key, DirectoryType.OUTBOX);

            if (communicationStatus != null)
            {
                // A SENDING_ERROR counts as an error only when the link also has a non-empty last
                // error text; otherwise the call falls through to 3.
                if (communicationStatus.sendError == CommunicationStatus.CommunicationError.COMMUNICATION_ERROR_SENDING_ERROR && this._renleTro.getLastError().Trim() != string.Empty)
                {
                    this.Log(string.Format("Error Sending File {0} from RenleTro to Satelite : {1} : {2}", fileName, this._renleTro.getLastError(), communicationStatus.sendError), false);
                    return 1;
                }
                else if (communicationStatus.sendError == CommunicationStatus.CommunicationError.COMMUNICATION_ERROR_SEQUENCE_COMPLETED)
                {
                    this.Log(string.Format("Sending File {0} is Completed", fileName), false);
                    return 2;
                }
                else
                {
                    // Progress is logged only for values above -999; the returned code is 3 either
                    // way.
                    if (-999 < communicationStatus.sendProgress)
                    {
                        this.Log(string.Format("{0}", communicationStatus.sendProgress), false);
                    }
                    return 3;
                }
            }

            this.Log(string.Format("Error Sending File {0} from RenleTro to Satelite : {1}", fileName, this._renleTro?.getLastError()), false);
            return 1;
        }

        /// <summary>
        /// Queries the state of one entry and blocks for the reply; null when rejected, when
        /// another query is pending, or when the reply was not EXECUTION_COMPLETED.
        /// </summary>
        private CommunicationStatus GetCommunicationStatus(ulong key, DirectoryType directoryType)
        {
            if (this._waitingForCommunicationStatus)
            {
                return null;
            }

            this._waitingForCommunicationStatus = true;

            this.Enqueue(() =>
            {
                this.Log("-> GetCommunicationStatus");

                if (!this._renleTro.getCommunicationStatus(key, directoryType))
                {
                    this.Log("GetCommunicationStatus rejected " + this._renleTro.getLastError());
                    this._responseStatus = BTCommandStatus.COMMAND_STATUS_REJECTED;
                    this.WaitingForResponse = false;
                    this._waitingForCommunicationStatus = false;
                }
            });
            while (this._waitingForCommunicationStatus)
            {
                this.Wait();
            }

            if (this._responseStatus == BTCommandStatus.COMMAND_STATUS_OK || this._responseStatus == BTCommandStatus.COMMAND_STATUS_EXECUTION_COMPLETED)
            {
                return this._communicationStatus;
            }

            this.Log(string.Format("Get communication status rejected {0}", this._renleTro?.getLastError()));

            return null;
        }

        /// <summary>
        /// Downloads each inbox file whose transfer into the unit has completed, decodes .DAT files
        /// to XML, deletes each downloaded file from the unit, and returns the local paths each
        /// followed by '|', e.g. "C:\in\A.XML|C:\in\B.XML|". An empty string means not connected or
        /// nothing downloaded.
        /// </summary>
        public string ReceiveFile(string filePath)
        {
            var result = string.Empty;
            if (this._renleTro == null)
            {
                Log("ReceiveFile: RenleTro not connected");
                return string.Empty;
            }
            this.Log("Downloading files to " + filePath);
            var downloadFiles = FindAll(DirectoryType.INBOX);
            if (downloadFiles != null)
            {
                foreach (var fileInfo in downloadFiles)
                {
                    var key = fileInfo.key;
                    // Every inbox entry costs a status round trip before any download; entries
                    // whose sequence has not completed are skipped silently.
                    var communicationStatus = GetCommunicationStatus(key, DirectoryType.INBOX);
                    if (communicationStatus != null && communicationStatus.sendError == CommunicationStatus.CommunicationError.COMMUNICATION_ERROR_SEQUENCE_COMPLETED)
                    {
                        var fileName = fileInfo.fileName;
                        // Checked before the name is joined to filePath, since the name comes from
                        // the unit.
                        if (!IsPlainFileName(fileName))
                        {
                            this.Log(string.Format("Download of file {0} skipped: invalid file name", fileName), false);
                            continue;
                        }
                        this.Log(string.Format("Downloading file from RenleTro to {0}\\{1}", filePath, fileName), false);

                        if (Download(key, fileName, filePath, DirectoryType.INBOX, fileInfo.fileSize))
                        {
                            this.Log(string.Format("Download of file {0} succesfull", fileName), false);
                            // E.g. "msg.lzma.dat" is LZMA-unpacked and decoded to "MSG.XML", while
                            // "msg.dat" is only decoded. The .DAT file stays on disk beside the
                            // XML.
                            if (fileName.ToUpper().Contains(".DAT"))
                            {
                                var isLzmaCompressed = fileName.ToUpper().Contains(".LZMA");
                                var outFileName = fileName.ToUpper().Replace(".DAT", ".XML").Replace(".LZMA", "");
                                this.Log(string.Format("Decompressing downloaded file {0} to {1}", fileName, outFileName), false);
                                Decompress(Path.Combine(filePath, fileName), Path.Combine(filePath, outFileName), isLzmaCompressed);
                                fileName = outFileName;
                            }
                            result += Path.Combine(filePath, fileName) + "|";
                            // The inbox entry is removed only after a successful download; the
                            // delete result is not checked.
                            Delete(key, DirectoryType.INBOX);
                        }
                        else
                        {
                            // After a failed download, an entry with sendProgress below 100 and a
                            // date over 24 hours old is deleted from the unit; any other entry
                            // stays for the next call.
                            if (communicationStatus.sendProgress < 100)
                            {
                                if (fileInfo.date < DateTime.Now.AddHours(-24))
                                {
                                    this.Log(string.Format("Download cancelled. File is older than a day. Deleting {0} from unit.", fileName), false);
                                    Delete(key, DirectoryType.INBOX);
                                    this.Log(string.Format("{0} deleted", fileName));
                                    continue;
                                }
                            }
                            this.Log(string.Format("Download of file {0} failed", fileName));
                        }
                    }                    
                }
            }
            else
            {
                this.Log("No files to download");
            }
            return result;
        }

        /// <summary>
        /// Accepts only a bare file name: not empty, no character invalid in file names (these
        /// include the directory separators), and not "." or "..". So Path.Combine with filePath
        /// cannot point into another folder.
        /// </summary>
        private static bool IsPlainFileName(string fileName)
        {
            return !string.IsNullOrEmpty(fileName)
                && fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && fileName != "."
                && fileName != "..";
        }

        /// <summary>
        /// Downloads one entry into filePath under fileName and blocks for the reply; false when
        /// rejected or while another download is pending.
        /// </summary>
        private bool Download(ulong key, string fileName, string filePath, DirectoryType directoryType, ushort fileSize)
        {
            this.Log(string.Format("Download File {0}\\{1} with key {2}", filePath, fileName, key));

            if (this._waitingForDownload)
            {
                return false;
            }

            this._waitingForDownload = true;

            Enqueue(() =>
            {
                this.Log("-> DownloadFile");
                if (!this._renleTro.downloadFile(key, fileName, filePath, directoryType, fileSize))
                {
                    this.Log("DownloadFile rejected " + this._renleTro.getLastError(), false);
                    this._responseStatus = BTCommandStatus.COMMAND_STATUS_REJECTED;
                    this.WaitingForResponse = false;
                    this._waitingForDownload = false;
                }
            });

            while (this._waitingForDownload)
            {
                this.Wait();
            }
            if (this._responseStatus == BTCommandStatus.COMMAND_STATUS_OK || this._responseStatus == BTCommandStatus.COMMAND_STATUS_EXECUTION_COMPLETED)
            {
                this.Log("Download accepted");
                return true;
            }
            this.Log(string.Format("Download rejected {0}", this._renleTro?.getLastError()));
            return false;
        }

        /// <summary>
        /// Reverses Compress: reads the whole file, unpacks LZMA first when asked, decodes as
        /// ASCII, turns each "{key}" back into its dictionary text and writes the result as ASCII.
        /// The duplicate-name rule of Compress applies to the dictionary here too.
        /// </summary>
        private static bool Decompress(string inFileName, string outFileName, bool isLzmaCompressed)
        {
            var xmlPath = Path.Combine(GetAssemblyDirectory(), "GlobalDictionary.xml");
            var doc = XDocument.Load(xmlPath);
            if (doc.Root != null)
            {
                var descendantNodes = doc.Root.DescendantNodes().OfType<XElement>();
                var dictionary = descendantNodes.ToDictionary(n => n.Name.ToString(), n => n.Value);

                byte[] buffer;
                using (var stream = new FileStream(inFileName, FileMode.Open))
                {
                    buffer = new byte[stream.Length];
                    stream.Read(buffer, 0, buffer.Length);
                }

                var text = string.Empty;
                if (isLzmaCompressed)
                {
                    var decompressedBuff = SevenZipHelper.Decompress(buffer);
                    text = Encoding.ASCII.GetString(decompressedBuff);
                }
                else
                {
                    text = Encoding.ASCII.GetString(buffer);    
                }

                // The contextual passes run before the plain one, in the same order as in
                // Compress.
                var result = dictionary.Aggregate(text, (current, value) => current.Replace("\"{" + value.Key + "}\"", "\"" + value.Value + "\""));

                result = dictionary.Aggregate(result, (current, value) => current.Replace(" {" + value.Key + "}=", " " + value.Value + "="));

                result = dictionary.Aggregate(result, (current, value) => current.Replace("<{" + value.Key + "} ", "<" + value.Value + " "));

                result = dictionary.Aggregate(result, (current, value) => current.Replace("<{" + value.Key + "}>", "<" + value.Value + ">"));

                result = dictionary.Aggregate(result, (current, value) => current.Replace("<{" + value.Key + "}/>", "<" + value.Value + "/>"));

                result = dictionary.Aggregate(result, (current, value) => current.Replace("</{" + value.Key + "}>", "</" + value.Value + ">"));

                // Any "{key}" left anywhere is replaced too, even one that Compress did not
                // produce.
                result = dictionary.Aggregate(result, (current, value) => current.Replace("{" + value.Key + "}", value.Value));

                using (var writer = new StreamWriter(outFileName, false, Encoding.ASCII, 1024))
                {
                    writer.Write(result);
                }
            }
            return File.Exists(outFileName);
        }

        /// <summary>
        /// Clears the inbox and then the outbox with DeleteAllFiles; blocks until both are done.
        /// </summary>
        public void ClearMailBoxes()
        {
            this.Log("Clearing all mailboxes");
            DeleteAllFiles(DirectoryType.INBOX);
            DeleteAllFiles(DirectoryType.OUTBOX);
        }

        /// <summary>
        /// Asks the unit to clear the directory, then lists what is left and deletes each entry
        /// whose communication status can be read. The ClearMemory result is not used, so the
        /// deletes run even after a rejection.
        /// </summary>
        public void DeleteAllFiles(DirectoryType directoryType)
        {
            var mailboxtext = directoryType == DirectoryType.OUTBOX ? "outbox" : directoryType == DirectoryType.INBOX ? "inbox" : "unknown";
            this.Log("Clearing " + mailboxtext);
            ClearMemory(directoryType);
            var files = FindAll(directoryType);
            if (files != null)
            {
                foreach (var file in files)
                {
                    var key = file.key;
                    var status = GetCommunicationStatus(key, directoryType);
                    if (status != null)
                    {
                        Delete(key, directoryType);
                    }
                }
            }
        }

        /// <summary>
        /// Sends the clear-memory command for one directory and blocks for the reply; false when
        /// rejected or already pending.
        /// </summary>
        public bool ClearMemory(DirectoryType directoryType)
        {
            if (this._waitingForClearMemory)
            {
                return false;
            }

            this._waitingForClearMemory = true;

            Enqueue(() =>
            {
                this.Log("-> ClearMemory");
                if (!this._renleTro.clearMemory(directoryType))
                {
                    this.Log("ClearMemory rejected " + this._renleTro.getLastError());
                    this._responseStatus = BTCommandStatus.COMMAND_STATUS_REJECTED;
                    this.WaitingForResponse = false;
                    this._waitingForClearMemory = false;
                }
            });
            while (this._waitingForClearMemory)
            {
                this.Wait();
            }
            if (this._responseStatus == BTCommandStatus.COMMAND_STATUS_OK || this._responseStatus == BTCommandStatus.COMMAND_STATUS_EXECUTION_COMPLETED)
            {
                this.Log("Clear memory accepted");
                return true;
            }

            this.Log("Clear memory rejected " + this._renleTro?.getLastError());

            return false;
        }

        /// <summary>
        /// True while the background refresh started by RefreshStatus runs; it keeps a second
        /// refresh from starting.
        /// </summary>
        public bool RefreshingStatus { get; set; }

        /// <summary>
        /// Result of the last finished refresh: true only when both the modem and the status
        /// requests answered without timeout.
        /// </summary>
        public bool RefreshingStatusSuccessful { get; set; }

        /// <summary>
        /// Returns false while a refresh runs, otherwise starts one on a task and returns true at
        /// once, so true means started, not succeeded. The modem request goes first and the status
        /// request runs only if that one answered.
        /// </summary>
        public bool RefreshStatus()
        {
            if (this.RefreshingStatus)
            {
                return false;
            }

            this.RefreshingStatus = true;

            Task.Factory.StartNew(() =>
            {
                Thread.CurrentThread.Priority = ThreadPriority.Lowest;

                if (this.RefreshSignals())
                {
                    this.RefreshingStatusSuccessful = this.GetCommunicationSignals();
                }
                else
                {
                    this.RefreshingStatusSuccessful = false;
                }

                RefreshingStatus = false;
            });
            return true;
        }

        /// <summary>
        /// Sends INF_STATUS1 and blocks until BtReceive has handled the reply. The result is the
        /// inverse of the shared _tlinkTimeout, so it reflects whichever reply cleared the flag.
        /// </summary>
        private bool GetCommunicationSignals()
        {
            this.Log("GetCommunicationSignals");

            if (this._waitingForInfStatus)
            {
                return false;
            }

            this._waitingForInfStatus = true;

            this.Enqueue(() =>
            {
                this.Log("-> GetInfStatus");

                var request = TLinkMessage.generateTLinkMessage("INF_STATUS1");

                // Only the bare request payload is sent; the answer arrives through BtReceive as
                // INF_STATUS1 or INF_STATUS2.
                if (!this._renleTro.send(request.generatePayloadWithoutMessage()))
                {
                    this.WaitingForResponse = false;
                    this._waitingForInfStatus = false;
                    this.Log("Get communicationsignals rejected " + this._renleTro.getLastError(), false);
                    this._tlinkTimeout = true;
                }
            });
            while (this._waitingForInfStatus)
            {
                this.Wait();
            }

            if (!this._tlinkTimeout)
            {
                return true;
            }

            this.Log("Get communicationsignals timeout " + this._renleTro?.getLastError());

            return false;
        }

        /// <summary>
        /// Same pattern as GetCommunicationSignals with INF_MODEM, whose reply is handled in
        /// BtReceive's INF_MODEM case; a failed send here also blanks the signal values.
        /// </summary>
        private bool RefreshSignals()
        {
            this.Log("RefreshSignals");

            if (this._waitingForInfModem)
            {
                return false;
            }

            this._waitingForInfModem = true;

            this.Enqueue(() =>
            {
                this.Log("-> GetInfModem");

                var request = TLinkMessage.generateTLinkMessage("INF_MODEM");

                if (!this._renleTro.send(request.generatePayloadWithoutMessage()))
                {
                    this.WaitingForResponse = false;
                    this._waitingForInfModem = false;
                    this.ResetSignalLevels();
                    this.Log("RefreshSignals rejected " + this._renleTro.getLastError(), false);
                    this._tlinkTimeout = true;
                }
            });
            while (this._waitingForInfModem)
            {
                this.Wait();
            }

            if (!this._tlinkTimeout)
            {
                return true;
            }

            this.Log("RefreshSignals timeout " + this._renleTro?.getLastError());

            return false;
        }

        /// <summary>
        /// Sends FRW_VERSION and returns the text built by ProcessFirmwareVersion; an empty string
        /// when another request is pending, on timeout, or on a failed send.
        /// </summary>
        public string GetFirmwareVersion()
        {
            this.Log("GetFirmwareVersion");

            if (this._waitingForFirmwareVersion)
                return string.Empty;

            this._waitingForFirmwareVersion = true;

            this.Enqueue(() =>
            {
                this.Log("-> GetFirmwareVersion");

                var request = TLinkMessage.generateTLinkMessage("FRW_VERSION");

                if (!this._renleTro.send(request.generatePayloadWithoutMessage()))
                {
                    this.WaitingForResponse = false;
                    this._waitingForFirmwareVersion = false;
                    this.Log("GetFirmwareVersion rejected " + this._renleTro.getLastError(), false);
                    this._tlinkTimeout = true;
                }
            });
            while (this._waitingForFirmwareVersion)
            {
                this.Wait();
            }
            if (!this._tlinkTimeout)
            {
                return this._frwVersion;
            }

            this.Log("GetFirmwareVersion timeout " + this._renleTro?.getLastError());

            return string.Empty;
        }

        /// <summary>
        /// Runs in order, each step blocking: progress "Clearing", blank the signals, empty both
        /// mailboxes, then SET_PWD, then Clear, and FRW_RESET only when both of those returned
        /// true.
        /// </summary>
        public void ClearAndReboot()
        {
            this.ClearStatus = "Clearing";
            this.ResetSignalLevels();
            this.ClearMailBoxes();

            if (this.SetPwd())
            {
                if (this.Clear())
                {
                    this.Reset();
                }
            }
        }

        /// <summary>
        /// Sends FRW_RESET and blocks for its reply; true unless the reply timed out or the send
        /// failed. ClearStatus shows "Resetting" once the send starts, and BtReceiveRebootReponse
        /// later sets "Rebooted".
        /// </summary>
        private bool Reset()
        {
            this.Log("Reset");

            if (this._waitingForReset)
            {
                return false;
            }

            this._waitingForReset = true;

            this.Enqueue(() =>
            {
                this.Log("-> FRW_RESET");
                this.ClearStatus = "Resetting";

                var request = TLinkMessage.generateTLinkMessage("FRW_RESET");

                //Display timeout + wait.
                this._renleTro.Timeout = 60;

                if (!this._renleTro.send(request.generatePayloadWithoutMessage()))
                {
                    this.WaitingForResponse = false;
                    this._waitingForReset = false;
                    this.ClearStatus = "FRW_RESET failed";
                    this.Log("Reset rejected " + this._renleTro.getLastError(), false);
                    this._tlinkTimeout = true;
                }
            });

            while (this._waitingForReset)
            {
                this.Wait();
            }

            if (!this._tlinkTimeout)
            {
                return true;
            }

            this.Log("Reset rejected " + this._renleTro?.getLastError());

            return false;
        }

        private bool Clear()
        {
            return true;
        }

        /// <summary>
        /// Sends SET_PWD and blocks for its reply, whose handler sets ClearStatus to "SET_PWD".
        /// ClearStatus is changed before the pending check, so a refused call still changes it.
        /// </summary>
        private bool SetPwd()
        {
            this.Log("SET_PWD");
            this.ClearStatus = "SET_PWD";
            if (this._waitingForSetPwd)
            {
                return false;
            }

            this._waitingForSetPwd = true;

            this.Enqueue(() =>
            {
                this.Log("-> SET_PWD");

                var request = TLinkMessage.generateTLinkMessage("SET_PWD");

                //Display timeout + wait.
                this._renleTro.Timeout = 60;

                if (!this._renleTro.send(request.generatePayloadWithoutMessage()))
                {
                    this._waitingForSetPwd = false;
                    this.WaitingForResponse = false;
                    this.ClearStatus = "SET_PWD failed";
                    this.Log("SET PWD rejected " + this._renleTro.getLastError(), false);
                    this._tlinkTimeout = true;
                }
            });
            while (this._waitingForSetPwd)
            {
                this.Wait();
            }

            if (!this._tlinkTimeout)
            {
                return true;
            }

            this.Log("SET PWD rejected " + this._renleTro?.getLastError());

            return false;
        }

        /// <summary>
        /// Blocks the caller until the reset reply arrives or times out; the result is not
        /// returned.
        /// </summary>
        public void Restart()
        {
            this.Reset();
        }
    }
}
