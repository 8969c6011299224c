/*
 * Immutable serial-port settings. The constructor defaults are 9600 baud, no parity, 8 data bits,
 * one stop bit, an LF terminator, DefaultReadTimeout and COM1. The type also carries millisecond
 * delay constants, two of which the listener waits on after failed opens and failed reads.
 */
namespace Zennorio.Core.SerialPort
{
    public struct SerialPortParameters
    {
        internal const int DefaultReadTimeout = 500;
        internal const int ReopenDelay = 1000;
        internal const int SerialErrorDelay = 500;
        internal const int PortSearchDelay = 1000;

        public SerialPortParameters(
            int baudRate = 9600, Parity parity = Parity.None, int dataBits = 8, StopBits stopBits = StopBits.One,
            LineTerminator newLine = LineTerminator.LF, int readTimeout = DefaultReadTimeout, string portName = "COM1")
        {
            // -1 is the System.IO.Ports infinite timeout; with it, a Read with no data would block
            // the listener loop, which checks for cancellation only between reads. Other values
            // are stored unchecked.
            if (readTimeout == -1)
            {
                throw new System.ArgumentOutOfRangeException(nameof(readTimeout), readTimeout, "Infinite timeouts are not supported!");
            }

            BaudRate = baudRate;
            Parity = parity;
            DataBits = dataBits;
            StopBits = stopBits;
            NewLine = newLine;
            ReadTimeout = readTimeout;
            PortName = portName;
        }

        /// <summary>
        /// Copies every other setting unchanged and replaces only the port name.
        /// </summary>
        public SerialPortParameters WithPortName(string newPortName) => new SerialPortParameters(this.BaudRate, this.Parity, this.DataBits, this.StopBits, this.NewLine, this.ReadTimeout, newPortName);


        public int BaudRate { get; }
        public Parity Parity { get; }
        public int DataBits { get; }
        public StopBits StopBits { get; }
        public LineTerminator NewLine { get; }
        public int ReadTimeout { get; }
        public string PortName { get; }
    }
}
