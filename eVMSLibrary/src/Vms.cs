/*
 * A COM-visible facade that forwards calls to one shared RenleTroConnection for a device reached
 * over a serial port. Through it, callers connect, send and receive files, empty the inbox and
 * outbox, and read status values. The connection is static, so every Vms instance drives the same
 * link. Each instance hooks the connection's log event and collects messages into its own buffer,
 * which GetLastMessage drains. Connect, clear-and-reboot and restart run on background tasks and
 * return at once, so their outcome shows only later through the status getters or the log.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Sydalix.Util.TrakerLibrary.BTLibrary;

namespace eVMSLibrary
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("24DBB1CB-B2DF-4A4B-AED4-BF4A586EC7F8")]
    [ComVisible(true)]
    public class Vms : IeVMSLibrary
    {
        private readonly StringBuilder _lastMessages = new StringBuilder();
        /// <summary>
        /// One connection per process: every Vms instance reads and changes the same link and its
        /// settings.
        /// </summary>
        private static readonly RenleTroConnection RenleTroConnection = new RenleTroConnection();

        public Vms()
        {
            // Each new instance adds its own handler, so every log message is appended to the
            // buffer of every instance created so far.
            RenleTroConnection.NewLog += RenleTroConnection_NewLog;
        }

        private void RenleTroConnection_NewLog(object sender, EventArgs e)
        {
            // Pairs with the lock in GetLastMessage so an append cannot interleave with the
            // read-and-clear of the buffer.
            lock (_lastMessages)
            {
                _lastMessages.Append(RenleTroConnection.LastMessage);
                _lastMessages.Append(Environment.NewLine);
            }
        }

        public int RefreshStatusInterval
        {
            get
            {
                return RenleTroConnection.RefreshStatusInterval;
            }
            set 
            {
                RenleTroConnection.RefreshStatusInterval = value;
            }
        }

        /// <summary>
        /// Returns true before the connect attempt has even started, so a failed connect is not
        /// reported here; callers must check the log or status afterwards.
        /// </summary>
        public bool OpenCommunication(string comportNumber, int comportBaudRate)
        {
            Task.Factory.StartNew(() =>
            {
                Thread.CurrentThread.Priority = ThreadPriority.Lowest;

                // Reopening closes any current link first, so calling this twice reconnects rather
                // than stacking connections.
                if (RenleTroConnection.Connected)
                {
                    RenleTroConnection.Disconnect();
                }

                // An interval of 0 is replaced by 60000 (0 gives 60000, 30000 stays 30000); other
                // values pass through unchanged.
                RenleTroConnection.Connect(comportNumber, comportBaudRate, RefreshStatusInterval == 0 ? 60000 : RefreshStatusInterval);
            });

            return true;
        }

        public bool CloseCommunication()
        {
            RenleTroConnection.Disconnect();

            return true;
        }

        public string GetCurrentPosition()
        {
            var vesselStatus = RenleTroConnection.GetVesselStatus();
            if (vesselStatus != null)
            {
                return $"{vesselStatus.latitude}|{vesselStatus.longitude}";
            }

            return string.Empty;
        }

        public void SendFile(string fileName, string filePath, string recipient, string subject)
        {
            RenleTroConnection.SendFile(fileName, filePath, recipient, subject);
        }

        public int SendFileInformation(ulong key, string fileName)
        {
            return RenleTroConnection.SendFileInformation(key, fileName);
        }

        public bool DeleteFile(ulong key, bool isOutBox = true)
        {
            // With isOutBox left at its default of true, the key is deleted from the outbox.
            return isOutBox ? RenleTroConnection.Delete(key, DirectoryType.Outbox) : RenleTroConnection.Delete(key, DirectoryType.Inbox);
        }

        public string ReceiveFile(string filePath)
        {
            return RenleTroConnection.ReceiveFile(filePath);
        }

        public void ClearMailBoxes()
        {
            RenleTroConnection.ClearMailBoxes();
        }

        public void ClearOutbox()
        {
            // Files are deleted first and the stored memory for the box is cleared second;
            // ClearInbox repeats this order for the inbox.
            RenleTroConnection.DeleteAllFiles(DirectoryType.Outbox);
            RenleTroConnection.ClearMemory(DirectoryType.Outbox);
        }

        public void ClearInbox()
        {
            RenleTroConnection.DeleteAllFiles(DirectoryType.Inbox);
            RenleTroConnection.ClearMemory(DirectoryType.Inbox);
        }

        public void Compression(bool useCompression)
        {
            RenleTroConnection.UseCompression = useCompression;
        }

        public void TxProtocol(int txProtocol)
        {
            // The integer is cast straight to Tx with no check, so callers must pass a value that
            // matches one of its members.
            RenleTroConnection.TxProtocol = (Tx)txProtocol;
        }

        /// <summary>
        /// Drains the log buffer: each message was stored with a trailing newline, and only the
        /// final one is removed. For example, "A" and "B" give "A\r\nB" on Windows.
        /// </summary>
        public string GetLastMessage()
        {
            string lastMessages;
            lock (_lastMessages)
            {
                lastMessages = _lastMessages.ToString();
                _lastMessages.Clear();
            }
            // A buffer shorter than one newline can only be empty, so it yields an empty string.
            if (lastMessages.Length >= Environment.NewLine.Length)
            {
                return lastMessages.Substring(0, lastMessages.Length - Environment.NewLine.Length);
            }
            else
            {
                return string.Empty;
            }
        }

        public bool IsRefreshingStatus()
        {
            return RenleTroConnection.RefreshingStatus;
        }

        public bool IsRefreshingStatusSucessful()
        {
            return RenleTroConnection.RefreshingStatusSuccessful;
        }

        public bool RefreshStatus()
        {
            return RenleTroConnection.RefreshStatus();
        }

        public string GetGSMNetworkStatus()
        {
            // Missing network status values become empty strings so COM callers get a string.
            return RenleTroConnection.GsmNetworkStatus ?? string.Empty;
        }

        public string GetGPRSNetworkStatus()
        {
            return RenleTroConnection.GprsNetworkStatus ?? string.Empty;
        }

        public int GetSatelliteSignalLevel()
        {
            // -1 stands for an unknown signal level.
            return RenleTroConnection.SatelliteSignalLevel ?? -1;
        }

        public int GetGSMSignalLevel()
        {
            return RenleTroConnection.GsmSignalLevel ?? -1;
        }

        public bool GetBackupBattery()
        {
            // An unknown battery or power state reads as false.
            return RenleTroConnection.BackupBattery ?? false;
        }

        public bool GetExternalPower()
        {
            return RenleTroConnection.ExternalPower ?? false;
        }

        public ulong GetUploadedKey()
        {
            return RenleTroConnection.UploadedKey;
        }

        public bool IsUploadingFile()
        {
            return RenleTroConnection.UploadingFile;
        }

        public void Clear()
        {
            // Returns immediately; progress of the clear and reboot is read through
            // GetClearStatus.
            Task.Factory.StartNew(() =>
            {
                RenleTroConnection.ClearAndReboot();
            });
        }

        public void SetRefreshStatusInterval(int interval)
        {
            // Goes through the property, so the new value is written to the shared connection.
            RefreshStatusInterval = interval;
        }

        public void Restart()
        {
            Task.Factory.StartNew(() =>
            {
                RenleTroConnection.Restart();
            });
        }

        public string GetFirmwareVersion()
        {
            return RenleTroConnection.GetFirmwareVersion();
        }

        public string GetClearStatus()
        {
            return RenleTroConnection.ClearStatus ?? string.Empty;
        }

        public int GetInboxFileCount()
        {
            return RenleTroConnection.GetInboxFileCount();
        }

        public int GetOutboxFileCount()
        {
            return RenleTroConnection.GetOutboxFileCount();
        }
    }
}
