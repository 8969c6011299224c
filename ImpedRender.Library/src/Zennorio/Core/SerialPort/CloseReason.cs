/*
 * Reason codes for ending a serial port session, None included.
 */
namespace Zennorio.Core.SerialPort
{
    public enum CloseReason
    {
        None,
        Finished,
        UserAction,
        SerialError
    }
}
