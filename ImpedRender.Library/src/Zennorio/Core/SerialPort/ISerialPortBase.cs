/*
 * Disposable serial port with an open flag, port name and parameterized Open.
 */
using System;

namespace Zennorio.Core.SerialPort
{
    public interface ISerialPortBase : IDisposable
    {
        bool IsOpen { get; }
        string PortName { get; }
        void Open(SerialPortParameters parameters);
    }
}
