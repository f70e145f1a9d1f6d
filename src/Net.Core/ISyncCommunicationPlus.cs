namespace Net.Core.Communication.Serial.Sync
{
    // A port that sends one request and waits for its reply before the next one is sent.
    public interface ISyncCommunicationPlus
    {
        // Wait for a short silence on the line before each transmit.
        bool TxSilenceEnable { get; set; }

        event SyncCommStatusChangedEventHandler StatusChanged;

        void Open(string portName, int baudRate);

        void Close();

        // Sends the request and returns the next responseLength bytes, or null when they do not
        // arrive in time or the port is not open.
        byte[] Query(byte[] request, int responseLength);
    }
}
