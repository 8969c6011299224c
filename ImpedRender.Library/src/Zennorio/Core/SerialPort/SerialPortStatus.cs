/*
 * Values a serial port session reports through ITextSerialPortReader.StatusChanged, from Closed to
 * Closing.
 */
namespace Zennorio.Core.SerialPort
{
    public enum SerialPortStatus
    {
        Closed,
        Opening,
        Open,
        DataParsed,
        ParserError,
        SerialError,
        Closing
    }
}
