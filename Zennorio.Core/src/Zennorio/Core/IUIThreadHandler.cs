using System;

namespace Zennorio.Core
{
    /// <summary>
    /// Runs actions on the UI thread (see ImpedRender.Library.DispatcherUIHandler).
    /// </summary>
    public interface IUIThreadHandler
    {
        bool IsOnUIThread { get; }
        /// <summary>
        /// Queues the action on the UI thread and returns at once; actions run in the order they were posted.
        /// </summary>
        void BeginInvoke(Action action);
    }
}
