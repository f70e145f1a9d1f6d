namespace Net.Core.Communication.Serial.Sync
{
    // State of a synchronous communication port, reported through StatusChanged.
    public enum SyncCommStatus
    {
        Closed,
        Opened,
        Error
    }

    public delegate void SyncCommStatusChangedEventHandler(SyncCommStatus status);
}
