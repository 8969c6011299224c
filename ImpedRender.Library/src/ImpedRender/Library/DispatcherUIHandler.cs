namespace ImpedRender.Library
{
    using System;
    using System.Windows.Threading;
    /// <summary>
    /// This class provides a handling object for a gui thread
    /// </summary>
    public class DispatcherUIHandler : Zennorio.Core.IUIThreadHandler
    {
        private readonly Dispatcher dispatcher;

        /// <summary>
        /// Initializes a new instance of the class <see cref="DispatcherUIHandler"/>.
        /// </summary>
        /// <param name="uiDispatcher">The UI dispatcher.</param>
        public DispatcherUIHandler(Dispatcher uiDispatcher)
        {
            // A dispatcher is required because every member calls it directly.
            this.dispatcher = uiDispatcher ?? throw new ArgumentNullException(nameof(uiDispatcher));
        }
        /// <summary>
        /// Gets a value indicating whether this handler is on UI thread.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is on UI thread; otherwise, <c>false</c>.
        /// </value>
        public bool IsOnUIThread => this.dispatcher.CheckAccess();
        /// <summary>
        /// Begins the invocation.
        /// </summary>
        /// <param name="action">The action.</param>
        public void BeginInvoke(Action action)
        {
            // Background priority queues the action behind input, layout and rendering work, so it
            // runs once the dispatcher is otherwise idle. The call returns at once and gives the
            // caller no handle to wait on.
            this.dispatcher.BeginInvoke(action, DispatcherPriority.Background);
        }
    }
}
