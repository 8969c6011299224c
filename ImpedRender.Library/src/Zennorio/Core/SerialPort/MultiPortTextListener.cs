using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zennorio.Core.SerialPort.Caliper;

namespace Zennorio.Core.SerialPort
{
    /// <summary>
    /// A multi port serail reader,
    /// that can only parse ASCII serial port data (by line).
    /// </summary>
    public class MultiPortTextListener<TSerialPort> : SerialPortHandlerBase
        where TSerialPort : class, ITextSerialPortReader, new()
    {
        private readonly Func<string[]> findSerialPorts;
        private readonly ListenerCollection listeners;

        private Func<ISerialPortTextParser> parserFactory;

        private CancellationTokenSource cts;
        private Task portSearchTask;
        private ISerialPortTextParser lastParser; // see Parser property below

        private bool disposeSerialPort;
        private bool disposeParser;
        /// <summary>
        /// Counts listeners created but not yet reported Closed: +1 in CreateNewListener, -1 when a
        /// listener's Status becomes Closed. The closing path waits for zero with no timeout, so
        /// every created listener must report Closed exactly once.
        /// </summary>
        private int notClosedCounter;


        /// <summary>
        /// No event hub is given to the base, which makes its own; Parser is filled only once a port
        /// delivers parsed data.
        /// </summary>
        public MultiPortTextListener(IUIThreadHandler uiHandler, Func<string[]> findSerialPorts) : base(uiHandler, null)
        {
            this.findSerialPorts = findSerialPorts ?? throw new ArgumentNullException("findSerialPorts");
            this.listeners = new ListenerCollection();
        }

        /// <summary>
        /// Runs on its own long-running thread until cancelled. While no main port exists it
        /// rescans every second and opens newly seen ports. Once one is chosen it only polls for
        /// cancellation every 200 ms. After cancellation it closes every listener, waits until each
        /// reports Closed, then releases resources.
        /// </summary>
        private void PortSearchWorker()
        {
            try
            {
                Status = SerialPortStatus.Opening;

                while (!cts.IsCancellationRequested)
                {
                    if (this.SerialPort != null)
                    {
                        // We're only waiting for the port to be closed (by its consumer in the background task).
                        cts.Token.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(200));
                        // see 'while' loop condition => which will cause an exit at this point.
                        // see also BeginClose() to have a good understanding of when and why.
                    }
                    else
                    {
                        // first check if we have an open serial port (i.e. from the last time this method was called)
                        var portToKeepOpen = FindFirstOpenPort();
                        // The earliest registered port that reached Open, DataParsed or
                        // ParserError wins, and all others are closed so only one device stays in
                        // use.
                        if (portToKeepOpen != null)
                        {
                            SerialPort = portToKeepOpen.Listener.SerialPort;
                            Status = SerialPortStatus.Open;

                            // see method summary
                            BeginCloseListenersExcept(portToKeepOpen.Listener.SerialPort);
                        }
                        else
                        {
                            FindAndRegisterNewSerialPorts();
                            cts.Token.WaitHandle.WaitOne(SerialPortParameters.PortSearchDelay);
                        }
                    }
                }

                Status = SerialPortStatus.Closing;
                // Null means no exception: the main port is closed too. The wait below uses
                // CompareExchange(ref x, 0, 0) as an atomic read of notClosedCounter; it never
                // changes the value.
                BeginCloseListenersExcept(portToKeep: null);

                // We must explicitly wait for all device opens to succeed or fail!
                // Thus, the ensuing for loop will join even race conditions of ports
                // that have opened during, and after the last group of races.
                // Note: If we would JUST poll the state of each port in succession, i.e.
                // poll port 1, 2, 3, ... until all ports were in the 'Closed' state,
                // it could happen that while we're polling port 5, port 1 enters
                // the 'Closed' state, and we would exit this loop already with a port
                // to be still unclosed, hence this 'notClosedCounter' approach.
                while (Interlocked.CompareExchange(ref notClosedCounter, 0, 0) > 0)
                {
                    // 100ms is a reasonable time, as waiting too long in the background 'opener' (private) task is useless...
                    Task.Delay(100).GetAwaiter().GetResult();
                }

                // Emptied only after every listener reported Closed, so no listener is dropped
                // while it is still closing.
                listeners.Clear();

                if (disposeSerialPort)
                {
                    // let serial port dispose itself ASYNCHRONOUSLY (!!)
                    // because it can take a few moments to unload, and we don't want
                    // to block the UI thread with it.
                    SerialPort = null;
                }

                if (disposeParser)
                {
                    // unlike the serial port, we let the parser dispose itself synchronously, because it typically does not take much time
                    Parser = null;
                }

                Status = SerialPortStatus.Closed;
                uiHandler.Wait(); // trigger event handler to be sure that it handles PNs received earlier and not later!
                // Subscribers are dropped on every close, so consumers must subscribe again before
                // the next BeginOpen.
                base.ClearPropertyChanged();
                CaliperDataReceived = null;
            }
            #pragma warning disable RCS1075 // Avoid empty catch clause that catches System.Exception.
            catch (Exception ex)
            {
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }
                // Going through SerialError, Closing and then Closed lets observers see the
                // failure. It also leaves Status at Closed, which BeginOpen requires before
                // another start.
                this.LastError = "Unexpected error!\n\n" + ex.ToString();
                // The ports opened so far are closed and forgotten, so none stays open and the
                // next BeginOpen searches again; each closing listener still balances the counter.
                BeginCloseListenersExcept(portToKeep: null);
                listeners.Clear();
                Status = SerialPortStatus.SerialError;
                Status = SerialPortStatus.Closing;
                Status = SerialPortStatus.Closed;
            }
            #pragma warning restore RCS1075 // Avoid empty catch clause that catches System.Exception.
        }

        private void FindAndRegisterNewSerialPorts()
        {
            // Search serial ports again, if we want to become 'Open', otherwise no.
            string[] newPortNames;
            try
            {
                newPortNames = findSerialPorts();
            }
            catch (Exception ex)
            {
                // A failing scan does not end the worker; it retries after the one-second wait in
                // the loop.
                LastError = "Searching for serial ports failed!\n\n" + ex.ToString();
                Status = SerialPortStatus.SerialError;
                return;
            }

            // A close requested while findSerialPorts ran stops the scan before any new port is
            // opened.
            if (cts.IsCancellationRequested) { return; }

            if (newPortNames != null)
            {
                foreach (var newPortName in newPortNames)
                {
                    // Names compare case-insensitively. A port stays in the collection after a
                    // failed open; its own listener keeps retrying, and no second listener is made
                    // for it until the collection is cleared on close.
                    if (listeners.Find(newPortName) == null)
                    {
                        // Found a new port!
                        // One parser per port, so OnDataReceived can tell ports apart by parser
                        // reference. It is made before the listener, so a failing factory leaves
                        // no counted listener that would never close.
                        var parser = this.parserFactory();
                        var newListener = CreateNewListener(newPortName);
                        // Attached before the port is opened, so measurements parsed right after
                        // opening are forwarded.
                        parser.CaliperDataReceived += OnCaliperDataReceived;
                        listeners.Add(new SinglePortListener(newPortName, newListener, parser));

                        // Open selected serial port, even if an open fails or succeeds, this instance will
                        // find this port when it performs another port search, and decide to act upon it.
                        newListener.BeginOpen(parser.DefaultParameters.WithPortName(newPortName), parser);
                    }
                }
            }
        }

        private SinglePortListener FindFirstOpenPort()
        {
            // Works on a snapshot in insertion order, so the first registered port wins when
            // several are open.
            var ports = listeners.CreateSnapshot().Where(p =>
            {
                var status = p.Listener.Status;
                return status == SerialPortStatus.Open
                    || status == SerialPortStatus.DataParsed
                    || status == SerialPortStatus.ParserError;
            }).ToArray();
            return ports.Length > 0 ? ports[0] : null;
        }

        /// <summary>
        /// Closes all serial port, whose <see cref="ISerialPortBase"/>
        /// instance is not <paramref name="portToKeep"/>.
        /// </summary>
        /// <remarks>
        /// <see cref="BeginClose(CloseReason, bool, bool)"/> is not called for them,
        /// because we need serial port instances (of type <typeparamref name="TSerialPort"/>)
        /// to directly stay valid for the background task instance.
        /// </remarks>
        private void BeginCloseListenersExcept(ISerialPortBase portToKeep)
        {
            var reason = this.CloseReason;
            // This class's own BeginClose rejects None, so a close started without a reason is
            // passed on as Finished.
            if (reason == CloseReason.None)
            {
                reason = CloseReason.Finished;
            }
            foreach (var listener in listeners.CreateSnapshot())
            {
                if (portToKeep == null || portToKeep != listener.Listener.SerialPort)
                {
                    listener.Listener.BeginClose(reason, disposeSerialPort: true, disposeParser: true);
                    // Detached so measurements from a closing port no longer reach
                    // CaliperDataReceived.
                    listener.Parser.CaliperDataReceived -= OnCaliperDataReceived;
                }
            }
        }

        private SerialPortTextListener<TSerialPort> CreateNewListener(string portName)
        {
            var listener = new SerialPortTextListener<TSerialPort>(uiHandler);
            listener.PropertyChanged += OnListenerPropertyChanged;
            listener.DataReceived.Subscribe(OnDataReceived);
            // Counted when created, before it is opened, so the close wait also covers ports whose
            // open is still pending.
            Interlocked.Increment(ref notClosedCounter);
            return listener;
        }

        private void OnListenerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                var listener = sender as SerialPortTextListener<TSerialPort>;
                if (listener == null) { return; }
                var isMainPortListener = this.SerialPort != null
                    && this.SerialPort == listener.SerialPort;

                // propagate state change of any to changes of the one we use as the main port
                if (string.Equals(e.PropertyName, "Status", StringComparison.Ordinal))
                {
                    // Closed is never forwarded to this instance; it only balances
                    // notClosedCounter. DataParsed is not forwarded either, since OnDataReceived
                    // sets it.
                    switch (listener.Status)
                    {
                        case SerialPortStatus.Opening:
                        case SerialPortStatus.Open:
                        case SerialPortStatus.ParserError:
                        case SerialPortStatus.SerialError:
                        case SerialPortStatus.Closing:
                            if (isMainPortListener)
                            {
                                // Status changes of non-main ports are ignored; only the main port
                                // drives this instance's Status.
                                Status = listener.Status;
                            }
                            break;
                        case SerialPortStatus.Closed:
                            Interlocked.Decrement(ref notClosedCounter);
                            break;
                    }
                }
                else if (string.Equals(e.PropertyName, "LastError", StringComparison.Ordinal))
                {
                    // propagate 'LastError' of any drop-through port to the one being used
                    if (SerialPort == listener.SerialPort
                        && SerialPort != null)
                    {
                        LastError = listener.LastError;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are reported through LastError and SerialError instead of escaping into
                // the listener that raised the event.
                LastError = "Failed to handle PropertyChanged!\n\n" + ex.ToString();
                Status = SerialPortStatus.SerialError;
            }
        }

        private void OnDataReceived(ISerialPortDataSourceBase sender)
        {
            try
            {
                // When typed data is received, it becomes the main port.
                var fixedListener = listeners.Find(sender as ISerialPortTextParser);
                // Lookup is by parser reference, and data from a sender that is not one of these
                // parsers is ignored. Parsed data on any port makes that port the main one, even
                // if another port was already chosen because it merely opened; a port that is
                // being closed no longer can.
                if (fixedListener == null || fixedListener.Listener.CloseReason != CloseReason.None)
                {
                    return;
                }
                SerialPort = fixedListener.Listener.SerialPort;
                Parser = fixedListener.Parser;
                Status = SerialPortStatus.DataParsed;
            }
            catch (Exception ex)
            {
                LastError = "Failed to handle ISerialPortDataSourceBase.DataReceived!\n\n" + ex.ToString();
                Status = SerialPortStatus.SerialError;
            }
        }

        public event Action<CaliperMeasurement> CaliperDataReceived;
        private void OnCaliperDataReceived(object parser, CaliperMeasurement data)
        {
            // The parser argument is dropped; consumers get only the measurement.
            CaliperDataReceived?.Invoke(data);
        }

        public override void BeginClose(CloseReason closeReason, bool disposeSerialPort, bool disposeParser)
        {
            if (!Enum.IsDefined(typeof(CloseReason), closeReason))
            {
                throw new ArgumentOutOfRangeException("closeReason", closeReason, "Unknown CloseReason!");
            }
            else if (closeReason == CloseReason.None)
            {
                throw new ArgumentOutOfRangeException("closeReason");
            }

            // Same lock as BeginOpen, so open and close cannot interleave.
            lock (uiHandler)
            {
                if (Status == SerialPortStatus.Closed) { return; }
                // True when never opened (cts null) or already cancelled. A repeated close keeps
                // the first reason and dispose flags.
                if (cts?.IsCancellationRequested != false) { return; }

                this.CloseReason = closeReason;
                this.disposeSerialPort = disposeSerialPort;
                this.disposeParser = disposeParser;
                cts.Cancel();
            }
        }

        public override Task BackgroundTask => portSearchTask;
        public ISerialPortTextParser Parser
        {
            // CompareExchange with null, null is an atomic read that never changes lastParser.
            get { return Interlocked.CompareExchange(ref lastParser, null, null); }
            private set
            {
                var oldValue = Interlocked.Exchange(ref lastParser, value);
                if (oldValue != value)
                {
                    // Raised only on a real change; setting the same parser again stays silent.
                    RaisePropertyChanged(nameof(Parser));
                }
            }
        }

        public void BeginOpen(Func<ISerialPortTextParser> parserFactory)
        {
            if (parserFactory == null) { throw new ArgumentNullException("parserFactory"); }

            // this method can potentially be called from multiple
            // threads; this method cares for synchronization:
            // multiple Open calls together result into at most 1 attempt!
            lock (uiHandler)
            {
                // if the port is open or about to open, do nothing:
                if (Status != SerialPortStatus.Closed)
                {
                    throw new InvalidOperationException(
                        "Serial port already open (or currently in the process of being opened or closed)!");
                }

                // Set under the lock before the task starts, so a concurrent second BeginOpen sees
                // a status other than Closed and throws.
                Status = SerialPortStatus.Opening;
                // A port kept by a close without disposal belongs to the last run; while it is
                // set, the worker would only wait.
                SerialPort = null;
                this.parserFactory = parserFactory;
                this.cts = new CancellationTokenSource();
                // LongRunning because the worker blocks in waits for its whole lifetime.
                this.portSearchTask = Task.Factory.StartNew(PortSearchWorker, TaskCreationOptions.LongRunning);
            }
        }

        private class SinglePortListener
        {
            internal SinglePortListener(string portName, SerialPortTextListener<TSerialPort> listener, ISerialPortTextParser parser)
            {
                if (string.IsNullOrWhiteSpace(portName)) { throw new ArgumentException("Invalid serial port name!"); }
                this.PortName = portName;
                this.Listener = listener;
                this.Parser = parser;
            }
            internal string PortName { get; }
            internal SerialPortTextListener<TSerialPort> Listener { get; }
            internal ISerialPortTextParser Parser { get; }
        }

        /// <summary>
        /// Every access locks the list. Callers iterate snapshots, so an Add from the worker thread
        /// cannot break their enumeration.
        /// </summary>
        private class ListenerCollection
        {
            private readonly List<SinglePortListener> list = new List<SinglePortListener>();

            internal void Add(SinglePortListener listener)
            {
                if (listener == null) { throw new ArgumentNullException("listener"); }
                lock (list) { list.Add(listener); }
            }
            internal SinglePortListener[] CreateSnapshot()
            {
                lock (list) { return list.ToArray(); }
            }
            internal void Clear()
            {
                lock (list) { list.Clear(); }
            }
            internal SinglePortListener Find(string portName)
            {
                lock (list)
                {
                    foreach (var port in list)
                    {
                        if (string.Equals(port.PortName, portName, StringComparison.OrdinalIgnoreCase))
                        {
                            return port;
                        }
                    }
                    return null;
                }
            }
            internal SinglePortListener Find(ISerialPortTextParser parser)
            {
                lock (list)
                {
                    foreach (var port in list)
                    {
                        // Reference comparison; a null parser matches nothing unless a listener
                        // was registered with null.
                        if (port.Parser == parser)
                        {
                            return port;
                        }
                    }
                    return null;
                }
            }
        }
    }
}
