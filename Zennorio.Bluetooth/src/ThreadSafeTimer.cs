using System;
using System.Threading;

namespace Zennorio.Bluetooth {
	/// <summary>
	/// A periodic timer that any thread may restart or stop; ticks never overlap (a tick due
	/// while the previous one still runs is skipped), and none starts once it is stopped.
	/// </summary>
	internal sealed class ThreadSafeTimer : IDisposable {
		private readonly object syncLock = new object();
		private readonly Action onTick;
		private readonly Timer timer;
		private TimeSpan interval = TimeSpan.FromSeconds(1);
		private bool isRunning;
		private bool isDisposed;
		private int isTicking;

		private ThreadSafeTimer(Action onTick) {
			this.onTick = onTick ?? throw new ArgumentNullException(nameof(onTick));
			timer = new Timer(OnTimer);
		}

		internal static ThreadSafeTimer CreateStopped(Action onTick) => new ThreadSafeTimer(onTick);

		/// <summary>
		/// Takes effect at the next Restart.
		/// </summary>
		internal TimeSpan Interval {
			get { lock (syncLock) return interval; }
			set { lock (syncLock) interval = value; }
		}

		/// <summary>
		/// Starts the timer anew: the first tick comes at once or after one interval.
		/// </summary>
		internal void Restart(bool immediately) {
			lock (syncLock) {
				if (isDisposed) {
					return;
				}
				isRunning = true;
				timer.Change(immediately ? TimeSpan.Zero : interval, interval);
			}
		}

		internal void Stop() {
			lock (syncLock) {
				if (isDisposed) {
					return;
				}
				isRunning = false;
				timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
			}
		}

		public void Dispose() {
			lock (syncLock) {
				if (isDisposed) {
					return;
				}
				isDisposed = true;
				isRunning = false;
				timer.Dispose();
			}
		}

		private void OnTimer(object state) {
			if (Interlocked.Exchange(ref isTicking, 1) != 0) {
				return;
			}
			try {
				lock (syncLock) {
					if (!isRunning) {
						return;
					}
				}
				onTick();
			} finally {
				Volatile.Write(ref isTicking, 0);
			}
		}
	}
}
