using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Zennorio.Core;
using Newtonsoft.Json.Linq;

namespace ImpedRender.Library.Model {
	public class PrivoToReadingLogsComponent : ProjectComponentBase {
		public const string ComponentType = "privoToReadingLogs";
		private const int FormatVersion = 1;
		private const string LogFileName = "logs.csv";
		private static readonly UTF8Encoding UTF8WithoutBom = new UTF8Encoding(false);

		private readonly object syncLock = new object();
		private readonly List<LogEntry> unsavedEntries = new List<LogEntry>();
		private int entriesBeingSaved;

		private PrivoToReadingLogsComponent(string componentName = ComponentType) : base(ComponentType, componentName) {}

		public static PrivoToReadingLogsComponent CreateAndRegister(ProjectArchive project) {
			if (project == null) {
				throw new ArgumentNullException(nameof(project));
			}

			var component = new PrivoToReadingLogsComponent(ComponentType);
			project.Components.Add(component);

			return component;
		}

		protected override bool IsRequiredComponent => false;

		public override bool CanSave => true;
		
		protected override void OnReset() {
			ClearUnsavedEntries();
		}

		protected override void OnLoading(int componentFormatVersionFound, JObject json) {
			//Don't load the data.
			//It could be unnecessary memory wasting. (It could be possible that we only need the newest parts of the logs...)
			//Some components may load only the required data from the whole logs, but this component do not know
			//what data is required by other components, and what is the format of it.
		}

		protected override void OnSaving(out int componentFormatVersion, out JObject json) {
			componentFormatVersion = FormatVersion;
			json = new JObject();

			// The whole log file is rebuilt here and queued to replace the stored copy, so unsaved
			// entries are merged with earlier ones on every save.
			PrepareUnsavedEntriesForAppending();
		}
		protected override void OnSaved() {
			// Entries are only cleared once the save has completed; a failed save keeps them for
			// the next attempt. Only those written by OnSaving go; lines appended since stay.
			lock (syncLock) {
				unsavedEntries.RemoveRange(0, entriesBeingSaved);
			}
		}

		private void ClearUnsavedEntries() {
			lock (syncLock) {
				unsavedEntries.Clear();
			}
		}

		private void PrepareUnsavedEntriesForAppending() {
			//We'll read the previously stored logs, and append the new ones to them...
			var ms = new MemoryStream();
			ReadPreviouslySavedLogsInto(ms);
			AppendUnsavedEntriesTo(ms);
			DataFiles.PrepareAddFile(ms, LogFileName, overwriteIfExists: true);
		}
		private void ReadPreviouslySavedLogsInto(MemoryStream ms) {
			if (!DataFiles.FileExists(LogFileName, true, false)) {
				return;
			}

			ms.Position = 0;
			DataFiles.ReadFile(LogFileName, stream => {
				using (stream) {
					stream.CopyTo(ms);
				}
			});
		}

		private void AppendUnsavedEntriesTo(MemoryStream ms) {
			// Moves to the end so new lines follow the previously stored log rather than
			// overwriting it.
			ms.Position = ms.Length;
			using (var sw = new StreamWriter(ms, UTF8WithoutBom, bufferSize: 1024, leaveOpen: true)) {
				lock (syncLock) {
					entriesBeingSaved = unsavedEntries.Count;
					foreach (var entry in unsavedEntries) {
						// Each line is the UTC time in sortable format with a trailing Z, then the
						// text in double quotes, e.g. 2020-01-02T03:04:05Z,"text".
						var ts = entry.Timestamp.ToString("s", System.Globalization.CultureInfo.InvariantCulture) + "Z";
						sw.WriteLine(ts + ",\"" + entry.Line + "\"");
					}
				}
			}
		}

		public void AppendLine(string line) {
			lock (syncLock) {
				// Trailing whitespace is trimmed and null becomes an empty line; the timestamp is
				// taken at the time of this call, not at save time.
				unsavedEntries.Add(new LogEntry(line?.TrimEnd()));
			}
		}

		private class LogEntry {
			internal LogEntry(string line) {
				Timestamp = DateTime.UtcNow;
				Line = line ?? string.Empty;
			}

			internal DateTime Timestamp { get; }
			internal string Line { get; }
		}
	}
}
