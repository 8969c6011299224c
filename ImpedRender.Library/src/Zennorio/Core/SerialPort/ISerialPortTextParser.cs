/*
 * Line-based serial text parser that supplies default port parameters, classifies each line as a
 * ParseResult, handles timeout and close, and raises caliper measurements.
 */
using System;
using Zennorio.Core.SerialPort.Caliper;

namespace Zennorio.Core.SerialPort
{
    public interface ISerialPortTextParser
    {
        SerialPortParameters DefaultParameters { get; }

        ParseResult OnLineRead(string line);

        void OnTimeout();
        void OnClosed();

        // ReSharper disable once EventNeverSubscribedTo.Global
        event EventHandler<CaliperMeasurement> CaliperDataReceived;
    }
}
