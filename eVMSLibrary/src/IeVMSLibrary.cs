/*
 * Declares the contract that a COM-visible class offers to COM clients: opening and closing
 * communication, sending, receiving and deleting files by key, clearing mailboxes and reading
 * status values. Only member signatures live here, so any required call order and shared state
 * belong to the implementing class.
 */
#region Using directives

using System;
using System.Runtime.InteropServices;

#endregion

namespace eVMSLibrary {
    #region IeVMSLibrary interface

    /// <summary>
    /// The fixed GUID is this interface's COM identity. Because it is dual, clients may bind to its
    /// vtable order, so renaming the GUID or reordering members breaks already-built clients.
    /// </summary>
    [Guid("57052D92-5FA2-4759-9CC2-DAC134AC8092")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IeVMSLibrary {
        bool OpenCommunication(string comportNumber, int comportBaudRate);
        bool CloseCommunication();
        string GetCurrentPosition();
        void SendFile(string fileName, string filePath, string recipient, string subject);
        int SendFileInformation(UInt64 key, string fileName);
        /// <summary>
        /// Callers that omit isOutBox pass true; COM clients see it as an optional parameter with
        /// that default.
        /// </summary>
        bool DeleteFile(UInt64 key, bool isOutBox = true);
        string ReceiveFile(string filePath);
        void ClearMailBoxes();
        void ClearOutbox();
        void ClearInbox();
        void Compression(bool useCompression);
        void TxProtocol(int txProtocol);
        string GetLastMessage();
        bool IsRefreshingStatus();
        bool IsRefreshingStatusSucessful();
        bool RefreshStatus();
        string GetGSMNetworkStatus();
        string GetGPRSNetworkStatus();
        int GetSatelliteSignalLevel();
        int GetGSMSignalLevel();
        bool GetBackupBattery();
        bool GetExternalPower();
        UInt64 GetUploadedKey();
        bool IsUploadingFile();
        void Clear();
        void SetRefreshStatusInterval(int interval);
        string GetFirmwareVersion();
        string GetClearStatus();
        int GetInboxFileCount();
        int GetOutboxFileCount();
    }

    #endregion
}
