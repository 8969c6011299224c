/*
 * Tests the scheduler Timer. Start must tick at once and then once per Interval, and Stop must end
 * ticking and zero the time left. Overlapping starts must leave a single loop, and a zero or
 * negative interval is refused. The counter is raised with Interlocked and read with Volatile,
 * since Tick may fire off the test's thread.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using SchedulerTimer = PrivoTo.Scheduler.Timer;

namespace PrivoTo.Tests {
	public class SchedulerTimerTests {
		/// <summary>
		/// Polls every 10 ms until the condition holds or time runs out, then checks once more so a
		/// condition met at the deadline still counts.
		/// </summary>
		private static async Task<bool> WaitUntil(Func<bool> condition, int milliseconds) {
			var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
			while (!condition() && DateTime.UtcNow < until) await Task.Delay(10);
			return condition();
		}

		[Fact]
		public async Task StartTicksAtOnceThenOncePerInterval() {
			var timer = new SchedulerTimer { Interval = TimeSpan.FromMilliseconds(800) };
			int ticks = 0;
			timer.Tick += () => Interlocked.Increment(ref ticks);
			var started = DateTime.UtcNow;
			await timer.StartAsync();
			// The first tick must come within 500 ms of StartAsync, well before the 800 ms
			// interval.
			Assert.True(await WaitUntil(() => Volatile.Read(ref ticks) == 1, 500));
			Assert.True(await WaitUntil(() => Volatile.Read(ref ticks) == 2, 3000));
			// The second tick waits a full interval after start.
			Assert.True(DateTime.UtcNow - started >= TimeSpan.FromMilliseconds(800));
			await timer.StopAsync();
		}

		[Fact]
		public async Task StopEndsTicksAndANewStartTicksAtOnce() {
			// With a one-hour interval, only the immediate tick can happen during the test.
			var timer = new SchedulerTimer { Interval = TimeSpan.FromHours(1) };
			int ticks = 0;
			timer.Tick += () => Interlocked.Increment(ref ticks);
			await timer.StartAsync();
			Assert.True(await WaitUntil(() => Volatile.Read(ref ticks) == 1, 500));
			await timer.StopAsync();
			Assert.False(timer.IsRunning);
			Assert.Equal(TimeSpan.Zero, timer.TimeLeftUntilNextTick);
			await Task.Delay(300);
			Assert.Equal(1, Volatile.Read(ref ticks));
			await timer.StartAsync();
			Assert.True(await WaitUntil(() => Volatile.Read(ref ticks) == 2, 500));
			await timer.StopAsync();
		}

		[Fact]
		public async Task StartsThatOverlapLeaveOneLoopThatStopEnds() {
			var timer = new SchedulerTimer { Interval = TimeSpan.FromMilliseconds(20) };
			int ticks = 0;
			timer.Tick += () => Interlocked.Increment(ref ticks);
			await timer.StartAsync();
			// Two more starts run concurrently on an already running timer.
			await Task.WhenAll(timer.StartAsync(), timer.StartAsync());
			await timer.StopAsync();
			var ticksAtStop = Volatile.Read(ref ticks);
			await Task.Delay(300);
			// The count stays still for 300 ms after Stop, so no extra 20 ms loop survived.
			Assert.Equal(ticksAtStop, Volatile.Read(ref ticks));
		}

		[Theory]
		[InlineData(0)]
		[InlineData(-1)]
		public void ZeroOrNegativeIntervalIsRefused(int seconds) {
			var timer = new SchedulerTimer();
			Assert.Throws<ArgumentOutOfRangeException>(() => timer.Interval = TimeSpan.FromSeconds(seconds));
		}
	}
}
