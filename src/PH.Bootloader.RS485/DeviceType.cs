/*
 * Kinds of bus device, by which GetNameList filters the device table.
 */
namespace PH.Bootloader.RS485
{
    public enum DeviceType
    {
        DSP_PSU
    }
}
