/*
 * Adds a typed DataReceived event that shares its name with the base interface's event, so an
 * implementing class must implement at least one of them explicitly.
 */
using System;

namespace Zennorio.Core.SerialPort
{
    public interface ISerialPortDataSource<TData> : ISerialPortDataSourceBase
    {
        // ReSharper disable once EventNeverSubscribedTo.Global
        event EventHandler<TData> DataReceived;
    }
}
