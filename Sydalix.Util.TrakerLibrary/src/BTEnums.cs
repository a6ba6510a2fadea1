namespace Sydalix.Util.TrakerLibrary.BTLibrary
{
    /// <summary>
    /// File and status commands of PortEngine. None must stay first and lowest: PortEngine treats
    /// any value above it as a command in progress. Aliases share the value of the command they
    /// name.
    /// </summary>
    public enum BTCommand
    {
        None = 0,
        Upload,
        Download,
        Find,
        FindAll,
        Delete,
        SendFile,
        ClearMemory,
        GetVesselStatus,
        GetTrakerStatus,
        GetCommunicationStatus,

        COMMAND_NONE = None,
        COMMAND_UPLOAD = Upload,
        COMMAND_DOWNLOAD = Download,
        COMMAND_FIND = Find,
        COMMAND_FIND_ALL = FindAll,
        COMMAND_DELETE = Delete,
        COMMAND_SENDFILE = SendFile,
        COMMAND_CLEAR_MEMORY = ClearMemory,
        COMMAND_GET_VS = GetVesselStatus,
        COMMAND_GET_TS = GetTrakerStatus,
        COMMAND_GET_CS = GetCommunicationStatus,

        CommandUploadFile = Upload,
        CommandGetFile = Download,
        CommandFindFile = Find,
        CommandFindAll = FindAll,
        CommandDeleteFile = Delete,
        CommandFileTransmitted = SendFile,
        CommandClearMemory = ClearMemory,
        CommandQueryStatus = GetVesselStatus,
        CommandQueryStatusTraker = GetTrakerStatus,
        CommandQueryStatusFile = GetCommunicationStatus,
    }

    /// <summary>
    /// How a command ended. Upload, download, find-all, vessel and terminal status end Successful;
    /// find, delete, send, clear memory and communication status end Ack.
    /// </summary>
    public enum BTCommandStatus
    {
        Successful = 0,
        Ack = 1,
        NAck = 2,
        Error = 3,

        COMMAND_STATUS_OK = Successful,
        COMMAND_STATUS_EXECUTION_COMPLETED = Ack,
        COMMAND_STATUS_BUSY = NAck,
        COMMAND_STATUS_REJECTED = Error,

        CommandStatusAccepted = Successful,
        CommandStatusCommRejected = Ack,
        CommandStatusTransBlocked = NAck,
    }

    public enum DirectoryType : byte
    {
        Inbox = 1,
        Outbox = 2,

        INBOX = Inbox,
        OUTBOX = Outbox,
        InBox = Inbox,
        OutBox = Outbox,
    }

    public enum Tx : byte
    {
        GSM = 1,
        GPRS = 2,
    }
}
