namespace GardeTro.Comm.Client
{
    /// <summary>
    /// MSP protocol version a connection speaks.
    /// </summary>
    public enum MspVersion
    {
        MSP_V1
    }

    /// <summary>
    /// State of MspCommunicator's frame parser ('$M' v1 and '$X' v2 frames).
    /// </summary>
    public enum MspState
    {
        Idle,
        Header1,
        Header2,
        Header2X,
        Size,
        SizeLo,
        SizeHi,
        Flag,
        Code,
        Payload,
        Checksum
    }

    /// <summary>
    /// Sync state of a local record, stored as int in client_data.db.
    /// </summary>
    public enum SyncStatus
    {
        Unsynced = 0,
        Synced = 1
    }
}
