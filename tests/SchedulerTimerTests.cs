using System;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using SchedulerTimer = PrivoTo.Scheduler.Timer;

namespace PrivoTo.Tests {
	public class SchedulerTimerTests {
		[Fact]
		public async Task StartTicksAtOnceThenOncePerInterval() {
			var timer = new SchedulerTimer { Interval = TimeSpan.FromMilliseconds(600) };
			int ticks = 0;
			timer.Tick += () => Interlocked.Increment(ref ticks);
			await timer.StartAsync();
			await Task.Delay(200);
			Assert.Equal(1, Volatile.Read(ref ticks));
			Assert.True(timer.TimeLeftUntilNextTick > TimeSpan.Zero);
			await Task.Delay(700);
			Assert.Equal(2, Volatile.Read(ref ticks));
			await timer.StopAsync();
		}

		[Fact]
		public async Task StopEndsTicksAndANewStartTicksAtOnce() {
			var timer = new SchedulerTimer { Interval = TimeSpan.FromHours(1) };
			int ticks = 0;
			timer.Tick += () => Interlocked.Increment(ref ticks);
			await timer.StartAsync();
			await Task.Delay(200);
			await timer.StopAsync();
			Assert.False(timer.IsRunning);
			Assert.Equal(TimeSpan.Zero, timer.TimeLeftUntilNextTick);
			await Task.Delay(300);
			Assert.Equal(1, Volatile.Read(ref ticks));
			await timer.StartAsync();
			await Task.Delay(200);
			Assert.Equal(2, Volatile.Read(ref ticks));
			await timer.StopAsync();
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
