/*
 * Internal hub that adds and removes data sources and clears DataReceived subscribers.
 */
namespace Zennorio.Core.SerialPort
{
    internal interface IDataReceivedEventHub
    {
        void Add(object dataSource);
        void Remove(object dataSource);
        void ClearDataReceivedSubscribers();
    }
}
