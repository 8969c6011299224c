/*
 * Fires Tick on a dedicated long-running loop at once on start and then every Interval, and keeps
 * a countdown to the next tick. Shared state lives in fields accessed through Interlocked, so the
 * UI thread reads IsRunning and the countdown without locks. Stopping cancels and awaits the loop,
 * then resets the schedule so the next start ticks at once.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PrivoTo.Scheduler {
	public class Timer {
		public Timer() {
			this.ResetTimer();
		}
		/// <summary>
		/// CompareExchange with null for both arguments never changes the field but returns its
		/// current reference atomically.
		/// </summary>
		private static T GetCopy<T>(ref T t) where T : class {
			return Interlocked.CompareExchange(ref t, null, null);
		}
		private static T Set<T>(ref T t, T newValue) where T : class {
			return Interlocked.Exchange(ref t, newValue);
		}
		public bool IsRunning {
			get {
				return GetCopy(ref this.taskTuple) != null;
			}
		}
		public async Task StartAsync() {
			await this.StopAsync();
			var newCts = new CancellationTokenSource();
			var newTuple = Tuple.Create(newCts, new Task(() => this.BackgroundWork(newCts.Token), TaskCreationOptions.LongRunning));
			// The tuple is published before the task starts, so IsRunning holds while the loop
			// runs; the task always runs, so a stop right after the start ends it cleanly. A loop that another start published while this one waited for the stop is
			// replaced, so it is cancelled too.
			Set(ref this.taskTuple, newTuple)?.Item1?.Cancel();
			newTuple.Item2.Start(TaskScheduler.Default);
		}
		public async Task StopAsync() {
			// Clearing the field first makes IsRunning false at once. With nothing running, it
			// awaits a completed task and only resets the schedule.
			var tuple = Set(ref this.taskTuple, null);
			tuple?.Item1?.Cancel();
			await (tuple?.Item2 ?? Task.FromResult(0));
			tuple?.Item1?.Dispose();
			tuple?.Item2?.Dispose();
			this.ResetTimer();
		}
		private static readonly TimeSpan MaxTickInterval = TimeSpan.FromMilliseconds(250.0);

		/// <summary>
		/// Tick handlers run on this loop's thread, and an exception from one is logged and ends
		/// the loop.
		/// </summary>
		private void BackgroundWork(CancellationToken cancellationToken) {
			try {
				while (!cancellationToken.IsCancellationRequested) {
					this.OnTick();
					// Sleeps for the shorter of the time left and 250 ms. For example, 40 s left
					// sleeps 250 ms and 100 ms left sleeps 100 ms.
					Thread.Sleep(TimeSpan.FromTicks(Math.Min(
						this.TimeLeftUntilNextTick.Ticks,
						Timer.MaxTickInterval.Ticks
					)));
				}
			} catch (Exception exception) {
				MainViewModel.HandleException(exception);
			}
		}
		public event Action Tick;
		public TimeSpan Interval {
			get {
				return TimeSpan.FromTicks(Interlocked.CompareExchange(ref intervalTicks, 0, 0));
			}
			set {
				if (value <= TimeSpan.Zero) throw new ArgumentOutOfRangeException();
				else Interlocked.Exchange(ref intervalTicks, value.Ticks);
			}
		}
		private System.Tuple<CancellationTokenSource, Task> taskTuple;
		private long intervalTicks;

		private DateTime NextIntervalAt {
			get {
				return new DateTime(
					Interlocked.CompareExchange(ref nextIntervalAtInUtcTicks, 0, 0), DateTimeKind.Utc
				);
			}
			set {
				if (value.Kind == DateTimeKind.Unspecified) throw new ArgumentException("DateTimeKind.Unspecified is not supported!");
				else Interlocked.Exchange(ref nextIntervalAtInUtcTicks, value.ToUniversalTime().Ticks);
			}
		}

		public TimeSpan TimeLeftUntilNextTick {
			get {
				return TimeSpan.FromTicks(Interlocked.CompareExchange(
					ref timeLeftUntilNextTick, 0, 0
				));
			}
			private set {
				if (value < TimeSpan.Zero) throw new ArgumentOutOfRangeException();
				else Interlocked.Exchange(ref timeLeftUntilNextTick, value.Ticks);
			}
		}
		private void ResetTimer() {
			this.NextIntervalAt = new DateTime(0L, DateTimeKind.Utc);
			this.TimeLeftUntilNextTick = TimeSpan.Zero;
		}

		private void OnTick() {
			var now = DateTime.UtcNow;
			var nextIntervalAt = this.NextIntervalAt;
			// Zero ticks is ResetTimer's marker for a fresh start, so the first pass fires and
			// schedules from now.
			if (nextIntervalAt.Ticks == 0L) {
				this.Tick?.Invoke();
				this.NextIntervalAt = now + this.Interval;
				this.TimeLeftUntilNextTick = this.Interval;
			} else {
				var timeLeftUntilNextTick = nextIntervalAt - now;
				if (timeLeftUntilNextTick <= TimeSpan.Zero) {
					this.Tick?.Invoke();
					// The next deadline is the previous deadline plus Interval, so late wakeups do
					// not shift the schedule. A tick due at 10:00:00 and handled at 10:00:00.2
					// with 20 minutes is next due at 10:20:00.
					this.NextIntervalAt = nextIntervalAt + this.Interval;
					this.TimeLeftUntilNextTick = this.Interval;
				} else {
					this.TimeLeftUntilNextTick = timeLeftUntilNextTick;
				}
			}
		}
		long nextIntervalAtInUtcTicks;
		long timeLeftUntilNextTick;
	}
}
