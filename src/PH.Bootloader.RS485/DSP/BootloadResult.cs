namespace PH.Bootloader.RS485.DSP
{
    // How a procedure ended.
    public enum BootloadResult
    {
        DeviceFound,
        Uploaded,
        NoResponse,
        Refused,
        Aborted
    }
}
