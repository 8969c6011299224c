/*
 * Base class for serial-port handlers that holds the state observers watch: the current port,
 * status, close reason and last error message. Each backing field is read with CompareExchange and
 * written with Exchange, so a worker thread can update it while other threads read it. A
 * property-changed notification is raised only when the stored value differs from the previous
 * one. Derived classes supply the close logic and the background task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Interlocked = System.Threading.Interlocked;


namespace Zennorio.Core.SerialPort
{
    public abstract class SerialPortHandlerBase : PropertyChangedBase
    {
        // https://mono.github.io/api/System.Threading/Interlocked.html

        private const int FALSE = 0;
        private const int TRUE = 1;

        private ISerialPortBase serialPort; // not part of SerialPort since copying would be non-atomic!
        private int rawCurrentStatus;
        private int rawCloseReason;
        private string lastError;


        protected SerialPortHandlerBase(IUIThreadHandler uiHandler, DataReceivedEventHub eventHub = null) : base(uiHandler)
        {
            // When no hub is supplied, each handler gets its own.
            DataReceived = eventHub ?? new DataReceivedEventHub();
        }

        /// <summary>
        /// Reads atomically by comparing with FALSE and swapping in FALSE, which never changes the
        /// field. Any stored value other than TRUE reads as false.
        /// </summary>
        protected bool GetBoolean(ref int backingField) => Interlocked.CompareExchange(ref backingField, FALSE, FALSE) == TRUE;

        protected void SetBoolean(ref int backingField, bool newValue, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // Exchange returns the old value, and the event fires only if the old boolean differs
            // from the new one. For example, storing true over 0 raises it, while storing true
            // over 1 does not.
            if ((Interlocked.Exchange(ref backingField, (newValue ? TRUE : FALSE)) == TRUE) != newValue)
            {
                base.RaisePropertyChanged(propertyName);
            }
        }

        public ISerialPortBase SerialPort
        {
            get => Interlocked.CompareExchange(ref serialPort, null, null);
            protected set
            {
                var prevValue = Interlocked.Exchange(ref serialPort, value);
                if (!ReferenceEquals(prevValue, value))
                {
                    base.RaisePropertyChanged(nameof(SerialPort));
                }
            }
        }

        public SerialPortStatus Status
        {
            // Same no-op CompareExchange read: the field is only replaced with Closed when it
            // already holds Closed, so nothing is ever written.
            get => (SerialPortStatus)Interlocked.CompareExchange(ref rawCurrentStatus, (int)SerialPortStatus.Closed, (int)SerialPortStatus.Closed);
            protected set
            {
                if (Interlocked.Exchange(ref rawCurrentStatus, (int)value) != (int)value)
                {
                    base.RaisePropertyChanged(StatusChangedArgs);
                }
            }
        }
        /// <summary>
        /// Created once, so every status change reuses the same event args instead of allocating
        /// new ones.
        /// </summary>
        private static readonly System.ComponentModel.PropertyChangedEventArgs StatusChangedArgs = new System.ComponentModel.PropertyChangedEventArgs(nameof(Status));

        public CloseReason CloseReason
        {
            get => (CloseReason)Interlocked.CompareExchange(ref rawCloseReason, (int)CloseReason.None, (int)CloseReason.None);
            protected set
            {
                if (Interlocked.Exchange(ref rawCloseReason, (int)value) != (int)value)
                {
                    base.RaisePropertyChanged(nameof(CloseReason));
                }
            }
        }

        public string LastError
        {
            get => Interlocked.CompareExchange(ref lastError, null, null);
            protected set
            {
                // Old and new messages are compared ordinally, so setting null over null, or the
                // same text again, raises nothing.
                if (!string.Equals(Interlocked.Exchange(ref lastError, value), value, StringComparison.Ordinal))
                {
                    base.RaisePropertyChanged(nameof(LastError));
                }
            }
        }


        public DataReceivedEventHub DataReceived { get; }


        public abstract void BeginClose(CloseReason closeReason, bool disposeSerialPort, bool disposeParser);

        public abstract Task BackgroundTask { get; }
    }
}
