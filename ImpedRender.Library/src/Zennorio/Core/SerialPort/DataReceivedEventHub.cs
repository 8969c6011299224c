using System;
using System.Collections.Generic;

namespace Zennorio.Core.SerialPort
{
    /// <summary>
    /// Wrapper class for <see cref="EventHandler{TData}"/>, used
    /// to create strongly typed data receiver event subscribers.
    /// </summary>
    internal class DataReceivedEventRelay<TData> : IDataReceivedEventHub
    {
        internal event EventHandler<TData> DataReceived;
        private void OnDataReceived(object sender, TData data)
        {
            DataReceived?.Invoke(sender, data);
        }

        public void Add(object dataSource)
        {
            if (dataSource == null)
            {
                throw new ArgumentNullException("dataSource");
            }

            // Sources that do not produce TData are skipped without error, so every relay can be
            // offered every source.
            var downcast = dataSource as ISerialPortDataSource<TData>;
            if (downcast != null)
            {
                // The same instance method is attached here and detached in Remove, so delegate
                // equality makes -= undo exactly this +=. Adding one source twice would attach
                // twice, which the hub's IndexOf check prevents.
                downcast.DataReceived += OnDataReceived;
            }
        }

        public void Remove(object dataSource)
        {
            if (dataSource == null)
            {
                throw new ArgumentNullException("dataSource");
            }

            var downcast = dataSource as ISerialPortDataSource<TData>;
            if (downcast != null)
            {
                downcast.DataReceived -= OnDataReceived;
            }
        }

        public void ClearDataReceivedSubscribers()
        {
            // Drops consumers only. The relay stays attached to its sources, so later subscribers
            // receive data again without re-adding sources.
            DataReceived = null;
        }
    }

    /// <summary>
    /// Wrapper class for <see cref="ISerialPortDataSourceBase.DataReceived"/>,
    /// used to create strongly typed data receiver event subscribers.
    /// </summary>
    internal class DataReceivedEventHubRelay : IDataReceivedEventHub
    {
        internal event Action<ISerialPortDataSourceBase> DataReceived;
        private void OnDataReceived(ISerialPortDataSourceBase sender)
        {
            DataReceived?.Invoke(sender);
        }

        public void Add(object dataSource)
        {
            if (dataSource == null)
            {
                throw new ArgumentNullException("dataSource");
            }

            // Sources without the base interface are ignored, as in the typed relay.
            var downcast = dataSource as ISerialPortDataSourceBase;
            if (downcast != null)
            {
                downcast.DataReceived += OnDataReceived;
            }
        }

        public void Remove(object dataSource)
        {
            if (dataSource == null)
            {
                throw new ArgumentNullException("dataSource");
            }

            var downcast = dataSource as ISerialPortDataSourceBase;
            if (downcast != null)
            {
                downcast.DataReceived -= OnDataReceived;
            }
        }

        public void ClearDataReceivedSubscribers()
        {
            DataReceived = null;
        }
    }

    /// <summary>
    /// This class allows loosely coupling single data consumers to each
    /// <see cref="ITextSerialPortReader"/>, because serial ports and their
    /// 'response parsers' (data sources) can be added / removed at any time.
    /// </summary>
    /// <example>
    /// One huge advantage of this architecture is how easy it is to connect
    /// multiple serial receivers / 'response parsers' and combine their output
    /// at one place (a task, class, whatever), without having to actually
    /// care for (i.e. keep track of) each serial port instance independently.
    /// Avoiding to maintain even a list of serial ports is very important,
    /// because serial ports are quite 'lift time' heavy.
    /// </example>
    public class DataReceivedEventHub
    {
        /// <summary>An object to lock on</summary>
        private readonly object syncLock = new object();

        /// <summary>
        /// Handles data fed into <see cref="ISerialPortDataSourceBase"/> event receivers
        /// </summary>
        /// <remarks>
        /// All consumers that require a delegate with known <see
        /// cref="ISerialPortDataSourceBase.DataReceived"/> signature should
        /// attach event handlers through this event receiver/transmitter.
        /// </remarks>
        private readonly DataReceivedEventHubRelay baseHub = new DataReceivedEventHubRelay();

        /// <summary>
        /// Contains namespace wrapper classes by received data type (those
        /// provides for the downcasting from <see cref="object"/> to <see
        /// cref="ISerialPortDataSource{T}"/>, which is needed to type safely subscribe to the event)
        /// </summary>
        private readonly Dictionary<Type, IDataReceivedEventHub> hubs = new Dictionary<Type, IDataReceivedEventHub>();

        /// <summary>Holds the live list of data source classes</summary>
        private readonly List<WeakReference<object>> dataSources = new List<WeakReference<object>>();

        /// <summary>
        /// Creates at most one relay per data type. A new relay is attached to every still-alive
        /// source right away, so a late subscriber still receives data from sources added earlier.
        /// </summary>
        private DataReceivedEventRelay<TData> AddOrGetHub<TData>()
        {
            IDataReceivedEventHub hub;
            if (!hubs.TryGetValue(typeof(TData), out hub))
            {
                hub = new DataReceivedEventRelay<TData>();
                hubs.Add(typeof(TData), hub);
                // Somebody can suddenly need a whole new set of event receivers,
                // we need to attach them to the currently connected data sources, too.
                for (int i = 0; i < dataSources.Count;)
                {
                    object source;
                    // i advances only when an entry is kept, because RemoveAt shifts the next
                    // entry into slot i. Example: for [A, dead, B], i goes 0, then 1 (dead
                    // removed, B now at 1), then 2.
                    if (dataSources[i].TryGetTarget(out source))
                    {
                        hub.Add(source);
                        ++i;
                    }
                    else
                    {
                        dataSources.RemoveAt(i);
                    }
                }
            }
            // The dictionary only ever stores DataReceivedEventRelay<TData> under typeof(TData),
            // so this cast cannot fail.
            return (DataReceivedEventRelay<TData>)hub;
        }

        /// <summary>
        /// Compares by reference and prunes collected entries on the way. The returned index is
        /// valid for the list as it stands afterwards, which is why Remove can pass it straight to
        /// RemoveAt.
        /// </summary>
        private int IndexOf(object dataSource)
        {
            for (int i = 0; i < dataSources.Count;)
            {
                object source;
                if (dataSources[i].TryGetTarget(out source))
                {
                    if (source == dataSource)
                    {
                        return i;
                    }
                    ++i;
                }
                else
                {
                    dataSources.RemoveAt(i);
                }
            }
            return -1;
        }

        internal void Add(object dataSource)
        {
            // synced access is 'good' because this method
            // is supposed to be called when a task starts,
            // and we need to avoid races.
            lock (syncLock)
            {
                // GC corpses are cleaned up in the IndexOf call
                if (dataSource != null && IndexOf(dataSource) == -1)
                {
                    // Only a weak reference is kept, so the hub never keeps a data source alive.
                    // The source's event holds the relay, not the other way round.
                    dataSources.Add(new WeakReference<object>(dataSource));

                    // give out unspecified events to receivers which
                    // accept any of the two unspecified types
                    baseHub.Add(dataSource);
                    foreach (var hub in hubs.Values)
                    {
                        // give out events to receivers specific to the response data type
                        hub.Add(dataSource);
                    }
                }
            }
        }

        internal void Remove(object dataSource)
        {
            // synced access is 'good' because this method
            // is supposed to be called when a task stops,
            // and we need to avoid races.
            lock (syncLock)
            {
                // GC corpses are cleaned up in the IndexOf call
                var removeIndex = dataSource != null ? IndexOf(dataSource) : -1;
                // -1 covers a null argument and a source that was never added or was already
                // collected; nothing is detached then.
                if (removeIndex != -1)
                {
                    dataSources.RemoveAt(removeIndex);

                    baseHub.Remove(dataSource);
                    foreach (var hub in hubs.Values)
                    {
                        hub.Remove(dataSource);
                    }
                }
            }
        }

        internal void ClearDataReceivedSubscribers()
        {
            // synced access is 'good' because this method
            // is supposed to be called when a task stops,
            // and we need to clear the events of data sources.
            lock (syncLock)
            {
                // Detaches consumers from every relay but leaves sources and relays wired
                // together; the source list is unchanged.
                baseHub.ClearDataReceivedSubscribers();
                foreach (var hub in hubs.Values)
                {
                    hub.ClearDataReceivedSubscribers();
                }
            }
        }

        /// <summary>
        /// Subscribes to a serial port data source.
        /// </summary>
        /// <remarks>
        /// Typically called by tasks that process data e.g. to save it into a database.
        /// E.g. consumers should call this method within their foreground task constructor.
        /// </remarks>
        /// <exception cref="ArgumentNullException">Null event handler</exception>
        public void Subscribe<TData>(EventHandler<TData> eventHandler)
        {
            if (eventHandler == null)
            {
                throw new ArgumentNullException("eventHandler");
            }
            // A type subscribed for the first time gets its relay wired to all current sources
            // inside AddOrGetHub before the handler is added. The lock keeps Add and Remove from
            // changing the relays and the source list meanwhile.
            lock (syncLock)
            {
                AddOrGetHub<TData>().DataReceived += eventHandler;
            }
        }

        /// <summary>
        /// Removes event handler (i.e. stops receiving serial port data).
        /// </summary>
        /// <remarks>
        /// Typically called by data source destructors.
        /// E.g. consumers should call this method within background task destructors.
        /// </remarks>
        /// <exception cref="ArgumentNullException">Null event handler</exception>
        public void Unsubscribe<TData>(EventHandler<TData> eventHandler)
        {
            if (eventHandler == null)
            {
                throw new ArgumentNullException("eventHandler");
            }
            // Also goes through AddOrGetHub, so unsubscribing a type with no relay yet creates one
            // and wires it to the current sources.
            lock (syncLock)
            {
                AddOrGetHub<TData>().DataReceived -= eventHandler;
            }
        }

        /// <summary>
        /// Subscribes to a serial port data source.
        /// </summary>
        /// <remarks>
        /// Typically called by tasks that process data e.g. to save it into a database.
        /// E.g. consumers should call this method within their foreground task constructor.<br/>
        /// This method will give you access to the base type of the event, even if you do
        /// not know the actual type of the event, or if you don't care.
        /// </remarks>
        /// <exception cref="ArgumentNullException">Null event handler</exception>
        public void Subscribe(Action<ISerialPortDataSourceBase> eventHandler)
        {
            if (eventHandler == null)
            {
                throw new ArgumentNullException("eventHandler");
            }
            // baseHub exists from construction and is wired by Add, so untyped handlers need no
            // per-type setup.
            baseHub.DataReceived += eventHandler;
        }

        /// <summary>
        /// Removes event handler (i.e. stops receiving serial port data).
        /// </summary>
        /// <remarks>
        /// Typically called by data source destructors.
        /// E.g. consumers should call this method within background task destructors.
        /// </remarks>
        /// <exception cref="ArgumentNullException">Null event handler</exception>
        public void Unsubscribe(Action<ISerialPortDataSourceBase> eventHandler)
        {
            if (eventHandler == null)
            {
                throw new ArgumentNullException("eventHandler");
            }
            baseHub.DataReceived -= eventHandler;
        }
    }
}
