/*
 * Checks BackgroundProcess start, progress, end and kill, the JSON round trip of its start and end
 * record, appending through a FileLocker, and how PropertyChangedBase hands change events to a UI
 * thread. The process tests run /bin/sh, so they need a Unix-like system.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using ImpedRender.Library;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using Zennorio.Core;
using Zennorio.Utils;

namespace PrivoTo.Tests {
	public class CoreTests {
		[Fact]
		public async Task ProcessGetsItsInputAndReportsProgressAndEnd() {
			var progress = new ConcurrentQueue<int>();
			// The standard input is a shell script: the echoed "Progress: 50" line reaches the
			// progress callback, "got value" stays in the captured output and exit 3 sets the exit
			// code.
			var process = await BackgroundProcess.StartAsync("/bin/sh", captureStandardOutput: true, workingDirectory: Path.GetTempPath(),
				standardInput: "echo Progress: 50\necho got value\nexit 3\n", prog: new BackgroundProcessProgress(progress.Enqueue));
			await process.Task;
			// The progress callback may run after the task ends, so this polls for up to 100 × 20
			// ms = 2 s.
			for (int i = 0; i < 100 && progress.IsEmpty; i++) await Task.Delay(20);
			Assert.Equal(new[] { 50 }, progress);
			var startEnd = (BackgroundProcess.StartEndInfo)process.StartEnd;
			Assert.False(startEnd.End.Success);
			Assert.Equal(3, startEnd.End.ExitCode);
			Assert.Contains("got value", startEnd.End.StandardOutput);
		}

		[Fact]
		public async Task KillByPathEndsARunningInstance() {
			var dir = Directory.CreateTempSubdirectory().FullName;
			var exe = Path.Combine(dir, "solverstub");
			// A copy of sh under its own name lets Kill, which matches by path, end only this
			// instance; "sleep 30" keeps it running until then.
			File.Copy("/bin/sh", exe);
			File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
			var process = await BackgroundProcess.StartAsync(exe, false, dir, "sleep 30\n", null);
			Assert.False(process.End.HasValue);
			BackgroundProcess.Kill(exe);
			// The 5 s delay bounds the wait: if the kill fails, the delay finishes first and
			// Assert.Same fails instead of waiting out the sleep.
			Assert.Same(process.Task, await Task.WhenAny(process.Task, Task.Delay(5000)));
			Assert.False(process.End.Value.Success);
		}

		[Fact]
		public void StartEndInfoSurvivesJson() {
			// Exit code 0 must read back as Success, and the captured output text must survive
			// unchanged.
			var info = new BackgroundProcess.StartEndInfo(new DateTime(2026, 1, 2, 3, 4, 5), new BackgroundProcess.EndInfo(new DateTime(2026, 1, 2, 3, 5, 0), 0, "hiba = 0.5\n"));
			var back = BackgroundProcess.StartEndInfo.Parse(JObject.Parse(info.ToJSON(true).ToString()));
			Assert.Equal(info.Start, back.Start);
			Assert.Equal(info.End.Time, back.End.Time);
			Assert.True(back.End.Success);
			Assert.Equal("hiba = 0.5\n", back.End.StandardOutput);
		}

		[Fact]
		public void FileLockedForAppendingIsWrittenAtItsEnd() {
			var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "log.txt");
			File.WriteAllText(path, "ab");
			// With the file locked in Append mode and the stream starting at its current position,
			// the written byte follows "ab".
			using (var locker = FileLocker.Lock(path, FileMode.Append))
			using (var stream = locker.SimulateOpen(readOnly: false, startPos: SeekOrigin.Current)) {
				stream.WriteByte((byte)'c');
			}
			Assert.Equal("abc", File.ReadAllText(path));
		}

		private sealed class Notifier : PropertyChangedBase {
			public Notifier(IUIThreadHandler uiHandler) : base(uiHandler) { }
			public void Raise(string name) => this.RaisePropertyChanged(name);
		}

		[Fact]
		public void ChangeRaisedOffTheUIThreadArrivesThroughBeginInvokeAndWaitFollowsIt() {
			using (var ui = new UIThread()) {
				var notifier = new Notifier(ui);
				var seenOnUIThread = new List<bool>();
				// The handler sleeps 100 ms and records whether it ran on the UI thread; the empty
				// list right after Raise shows the call was queued, not run inline, and Wait
				// returns only after it has run.
				notifier.PropertyChanged += (s, e) => { Thread.Sleep(100); seenOnUIThread.Add(ui.IsOnUIThread); };
				notifier.Raise("Progress");
				Assert.Empty(seenOnUIThread);
				ui.Wait();
				Assert.Equal(new[] { true }, seenOnUIThread);
			}
		}
	}
}
