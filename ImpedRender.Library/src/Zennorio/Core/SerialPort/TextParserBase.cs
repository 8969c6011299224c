/*
 * Base for text parsers that turn lines into TData values and deliver them on the UI thread.
 * Derived classes implement OnLineRead and call RaiseDataReceived. The listener calls OnTimeout on
 * read timeouts and OnClosed on shutdown. Each value raises the untyped base event, then the typed
 * DataReceived, then CaliperDataReceived when TData is CaliperMeasurement.
 */
using System;

using Zennorio.Core.SerialPort.Caliper;

namespace Zennorio.Core.SerialPort
{
    // I decided not to implement any kind of buffer-overfow-protection here and leave it for the child classes,
    // so that a class that implements a parser may or may not have buffer-overflow protection
    // (for example, being a simple measuring/logging device, buffer overflow is highly unlikely).

    public abstract class TextParserBase<TData> : ISerialPortTextParser, ISerialPortDataSource<TData>, ISerialPortDataSourceBase
    {
        /// <summary>
        /// Computed once per closed generic type, so the double cast through object is reached only
        /// when it is valid.
        /// </summary>
        private static readonly bool ParsesCaliperData = (typeof(TData) == typeof(CaliperMeasurement));
        private readonly IUIThreadHandler uiHandler;

        protected TextParserBase(IUIThreadHandler uiHandler)
        {
            this.uiHandler = uiHandler ?? throw new ArgumentNullException(nameof(uiHandler));
        }

        /// <summary>
        /// Implemented explicitly over a private event, so this event is reachable only through
        /// ISerialPortDataSourceBase.
        /// </summary>
        event Action<ISerialPortDataSourceBase> ISerialPortDataSourceBase.DataReceived { add { baseDataReceived += value; } remove { baseDataReceived -= value; } }
        private event Action<ISerialPortDataSourceBase> baseDataReceived;
        public event EventHandler<TData> DataReceived;
        protected void RaiseDataReceived(TData data)
        {
            // On the UI thread the events are raised synchronously. Otherwise the same three
            // invocations are handed to BeginInvoke, and the caller does not wait for them.
            if (uiHandler.IsOnUIThread)
            {
                baseDataReceived?.Invoke(this);
                DataReceived?.Invoke(this, data);

                if (ParsesCaliperData)
                {
                    this.CaliperDataReceived?.Invoke(this, (CaliperMeasurement)(object)data);
                }
            }
            else
            {
                uiHandler.BeginInvoke(() =>
                {
                    baseDataReceived?.Invoke(this);
                    DataReceived?.Invoke(this, data);

                    if (ParsesCaliperData)
                    {
                        this.CaliperDataReceived?.Invoke(this, (CaliperMeasurement)(object)data);
                    }
                });
            }
        }
        public event EventHandler<CaliperMeasurement> CaliperDataReceived;


        public abstract ParseResult OnLineRead(string line);

        public virtual SerialPortParameters DefaultParameters
        {
            get
            {
                // The default terminator is LF; the caliper parser overrides this with CRLF.
                return new SerialPortParameters(
                    9600, Parity.None, 8, StopBits.One, LineTerminator.LF, SerialPortParameters.DefaultReadTimeout, "COM1"
                );
            }
        }

        public virtual void OnTimeout() { }
        /// <summary>
        /// Clearing every subscriber list means later RaiseDataReceived calls reach no one. An
        /// override that skips the base call keeps its subscribers.
        /// </summary>
        public virtual void OnClosed()
        {
            this.baseDataReceived = null;
            this.DataReceived = null;
            this.CaliperDataReceived = null;
        }
    }
}
