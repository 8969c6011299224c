/*
 * Data source whose event passes the source itself as its only argument.
 */
using System;

namespace Zennorio.Core.SerialPort
{
    public interface ISerialPortDataSourceBase
    {
        event Action<ISerialPortDataSourceBase> DataReceived;
    }
}
