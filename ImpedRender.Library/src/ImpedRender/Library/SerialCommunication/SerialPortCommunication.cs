/*
 * Connects CommunicationBase to a physical serial port. Open is the only way to build an instance:
 * it configures and opens a SerialPort with ASCII encoding, the NewLine value and 500 ms timeouts,
 * and it wraps any open failure in SerialPortOpenException. The WriteLine, ReadLine and
 * ReadAndDiscardAll overrides forward to the port, and Dispose releases it.
 */
namespace ImpedRender.Library.SerialCommunication
{
    using System;
    using System.IO.Ports;
    using System.Text;
    using System.IO;

    using ImpedRender.Library.ViewModel;

    public class SerialPortCommunication : CommunicationBase, IDisposable
    {
        private readonly SerialPort serialPort;

        private SerialPortCommunication(SerialPort port, ProjectViewModel projectVM)
            : base(projectVM)
        {
            this.serialPort = port ?? throw new ArgumentNullException(nameof(port));
        }

        public static SerialPortCommunication Open(string portName, ProjectViewModel projectVM)
            => new SerialPortCommunication(OpenSerialPort(portName), projectVM);

        private static SerialPort OpenSerialPort(string portName)
        {
            // With these timeouts, a ReadLine or WriteLine that does not finish within 500 ms
            // throws TimeoutException.
            var serialPort = new SerialPort(portName)
            {
                Encoding = Encoding.ASCII,

                NewLine = NewLine,

                ReadTimeout = 500,
                WriteTimeout = 500,
            };

            try
            {
                serialPort.Open();
            }
            catch (Exception ex)
            {
                throw new SerialPortOpenException(ex);
            }

            return serialPort;
        }

        public void Dispose()
            => this.serialPort.Dispose();

        protected override void WriteLine(string text)
            => this.serialPort.WriteLine(text);

        protected override string ReadLine()
            => this.serialPort.ReadLine();

        protected override void ReadAndDiscardAll()
            => this.serialPort.DiscardInBuffer();
    }

    /// <summary>
    /// Passes a null message, so the default IOException message is used, and keeps the cause as
    /// InnerException.
    /// </summary>
    public class SerialPortOpenException : IOException
    {
        public SerialPortOpenException(Exception innerException)
            : base(null, innerException)
        {
        }
    }
}
