/*
 * Serial reader that fills a caller's char buffer from an index and reports SerialPortStatus
 * changes.
 */
using System;
using System.IO.Ports;

namespace Zennorio.Core.SerialPort
{
    public interface ITextSerialPortReader : ISerialPortBase
    {
        int Read(char[] buffer, int startIndex, int count);
        event Action<SerialPortStatus> StatusChanged;
    }
}
