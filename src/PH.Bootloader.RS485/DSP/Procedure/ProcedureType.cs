/*
 * Names the procedure DspBootloader runs; its progress and completion events echo it.
 */
namespace PH.Bootloader.RS485.DSP.Procedure
{
    public enum ProcedureType
    {
        CheckDevice,
        Upload
    }
}
