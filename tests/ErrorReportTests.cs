/*
 * Tests an error report that packs added text and files into a zip under "errorReport/" together
 * with the log, and then sends it to the server at ApiBaseUrl. Each test gets its own temporary
 * directory, made in the constructor and deleted in Dispose. A report that cannot be sent is
 * expected to stay on disk until BeginSendUnsentReports finds it and sends it. A report that is
 * sent is expected to be deleted.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Zennorio.Core.ErrorReport;

namespace PrivoTo.Tests {
	/// <summary>
	/// xUnit builds a new instance for each test, so every test gets a fresh directory and Dispose
	/// runs after each one.
	/// </summary>
	public class ErrorReportTests : IDisposable {
		private readonly string directory = Path.Combine(Path.GetTempPath(), "ErrorReportTests_" + Guid.NewGuid().ToString("N"));

		public ErrorReportTests() {
			Directory.CreateDirectory(this.directory);
		}

		public void Dispose() {
			// ApiBaseUrl is static, so it is reset here to keep one test's port out of the next
			// test.
			ErrorReport.ApiBaseUrl = null;
			Directory.Delete(this.directory, true);
		}

		private string NewReportPath()
			=> Path.Combine(this.directory, "errorReports", ErrorReport.ToFileName("ErrorReport", "PrivoTo", new Version(1, 2), "Desktop"));

		private static string ReadEntry(string zipPath, string entryName) {
			using (var zip = ZipFile.OpenRead(zipPath))
			using (var reader = new StreamReader(zip.GetEntry(entryName).Open()))
				return reader.ReadToEnd();
		}

		[Fact]
		public void TrySaveWritesTheEntriesAndTheLogAndDeletesTheFilesAddedForDeletion() {
			var userFile = Path.Combine(this.directory, "tree.f3d");
			var copy = Path.Combine(this.directory, "copy.fae");
			File.WriteAllText(userFile, "f3d");
			File.WriteAllText(copy, "fae");
			// The line is logged before the report exists, yet the last assertion expects it in
			// log.txt.
			Zennorio.FLog.FLog.Warn("logged before the report");
			var report = new ErrorReport();
			report.AddTextFile("info.txt", "Version: 1.2");
			// false keeps the user's file on disk; the copy below is added with true, so saving
			// deletes it and stores it under the new entry name.
			report.AddFile(userFile, false);
			report.AddFile(copy, "previous_save.fae", true);
			var path = this.NewReportPath();

			Assert.True(report.TrySave(path));
			Assert.True(File.Exists(userFile));
			Assert.False(File.Exists(copy));
			Assert.Equal("Version: 1.2", ReadEntry(path, "errorReport/info.txt"));
			Assert.Equal("f3d", ReadEntry(path, "errorReport/tree.f3d"));
			Assert.Equal("fae", ReadEntry(path, "errorReport/previous_save.fae"));
			Assert.Contains("logged before the report", ReadEntry(path, "errorReport/log.txt"));
		}

		[Fact]
		public async Task AReportNotSentStaysAndIsSentOnceTheServerAnswers() {
			// Binding port 0 makes the OS pick a free port; stopping at once leaves nothing
			// listening there, so the first send fails.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			ErrorReport.ApiBaseUrl = "http://127.0.0.1:" + port;
			var unsent = new ErrorReport();
			unsent.AddTextFile("info.txt", "unsent");
			var path = this.NewReportPath();

			// The failed send returns false but leaves the saved zip in place to be sent later.
			Assert.False(await unsent.TrySaveAndSendAsync(path, CancellationToken.None, null));
			Assert.True(File.Exists(path));

			var received = Path.Combine(this.directory, "received");
			using (var server = new ErrorReportServer.ErrorReportServer(port, received)) {
				// Only the folder is passed, so the unsent report is found by scanning it.
				ErrorReport.BeginSendUnsentReports(Path.GetDirectoryName(path));
				// Polls for up to 200 × 50 ms = 10 s while the background send runs.
				for (int i = 0; i < 200 && File.Exists(path); i++)
					await Task.Delay(50);
				Assert.False(File.Exists(path));
				Assert.Equal("unsent", ReadEntry(Assert.Single(Directory.GetFiles(received)), "errorReport/info.txt"));

				var sent = new ErrorReport();
				sent.AddTextFile("info.txt", "sent");
				var sentPath = this.NewReportPath();
				// With the server up, the send succeeds and the local file goes, so received now
				// holds two reports.
				Assert.True(await sent.TrySaveAndSendAsync(sentPath, CancellationToken.None, null));
				Assert.False(File.Exists(sentPath));
				Assert.Equal(2, Directory.GetFiles(received).Length);
			}
		}
	}
}
