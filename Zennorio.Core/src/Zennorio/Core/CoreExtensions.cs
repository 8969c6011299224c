using System;
using System.Threading;

namespace Zennorio.Core
{
    public static class CoreExtensions
    {
        /// <summary>
        /// Blocks the calling thread until every action posted earlier through BeginInvoke has run, by posting a
        /// marker behind them. On the UI thread it returns at once, because the marker could never run there.
        /// </summary>
        public static void Wait(this IUIThreadHandler uiHandler)
        {
            if (uiHandler == null) throw new ArgumentNullException(nameof(uiHandler));
            if (uiHandler.IsOnUIThread) return;

            using (var marker = new ManualResetEventSlim(false))
            {
                uiHandler.BeginInvoke(() => marker.Set());
                marker.Wait();
            }
        }
    }
}
