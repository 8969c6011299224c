using System;
using System.ComponentModel;
using System.IO.Ports;

using Parity = Zennorio.Core.SerialPort.Parity;
using StopBits = Zennorio.Core.SerialPort.StopBits;

namespace Zennorio.Core.SerialPort
{
    // On some Bluetooth devices, SerialPort.Open() occasionally fails with an UnauthorizedAccessException.
    // These two operations seems to fix the problem:
    // 1. System.GC.SuppressFinalize((object)BaseStream); immediately after the base FileStream is opened,
    // 2. System.GC.ReRegisterForFinalize((object)BaseStream); after the base FileStream is closed on disposal.

    public class SafeSerialPort : ITextSerialPortReader, ISerialPortBase, IDisposable
    {
        /// <summary>
        /// Holds the port subclass that suppresses finalization of the base stream while open; all
        /// opening and closing goes through it.
        /// </summary>
        private readonly Wrapper serialPort;
        public SafeSerialPort()
        {
            serialPort = new Wrapper();
        }

        /// <summary>
        /// Closes the port before raising Closed, then drops all handlers so a disposed instance
        /// never notifies again.
        /// </summary>
        public void Dispose()
        {
            serialPort.Close();
            RaiseStatusChanged(SerialPortStatus.Closed);
            StatusChanged = null;
        }

        public bool IsOpen => serialPort.IsOpen;

        public string PortName => serialPort.PortName;

        /// <summary>
        /// Copies every parameter but NewLine before opening; the port settings must be in place
        /// when base Open() runs.
        /// </summary>
        public void Open(SerialPortParameters parameters)
        {
            RaiseStatusChanged(SerialPortStatus.Opening);

            serialPort.BaudRate = parameters.BaudRate;
            // Direct casts rely on the local Parity and StopBits enums sharing numeric values with
            // the System.IO.Ports ones.
            serialPort.Parity = (System.IO.Ports.Parity)parameters.Parity;
            serialPort.DataBits = parameters.DataBits;
            serialPort.StopBits = (System.IO.Ports.StopBits)parameters.StopBits;
            serialPort.ReadTimeout = parameters.ReadTimeout;
            serialPort.PortName = parameters.PortName;
            serialPort.Open();

            RaiseStatusChanged(SerialPortStatus.Open);
        }

        public int Read(char[] buffer, int startIndex, int count) => serialPort.Read(buffer, startIndex, count);

        public event Action<SerialPortStatus> StatusChanged;
        private void RaiseStatusChanged(SerialPortStatus newStatus) => StatusChanged?.Invoke(newStatus);

        [DesignerCategory("Code")]
        public class Wrapper : System.IO.Ports.SerialPort
        {
            public Wrapper() : base() { }

            /// <summary>
            /// Hides base Open(); suppression runs in finally so it also applies when Open() throws
            /// after the stream was created.
            /// </summary>
            public new void Open()
            {
                try { base.Open(); }
                finally
                {
                    if (IsOpen)
                    {
                        GC.SuppressFinalize(BaseStream);
                    }
                }
            }

            /// <summary>
            /// Close and Dispose both route to Dispose(true) so the stream is re-registered for
            /// finalization on every close path.
            /// </summary>
            public new void Close()
            {
                Dispose(true);
            }


            public new void Dispose()
            {
                Dispose(true);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && Container != null)
                {
                    Container.Dispose();
                }

                try
                {
                    // CanRead is false once the stream is closed, so a second dispose neither
                    // closes nor re-registers again. The stream is held in a local, because
                    // BaseStream throws once the port is closed.
                    var stream = BaseStream;
                    if (stream?.CanRead ?? false)
                    {
                        stream.Close();
                        GC.ReRegisterForFinalize(stream);
                    }
                }
                catch { }

                base.Dispose(disposing);
            }
        }
    }
}
