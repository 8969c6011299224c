/*
 * Builds projects as a ProjectArchive with a sensor-layer component and a reading-log component,
 * saves them to oak.fae in a temporary folder, and reopens them through a second archive over the
 * same storage. The tests check that the layout, measurement files, render data and log lines
 * survive a save and load. They check which saves clear the change flag, and that a log line added
 * during a save, or before a failed one, is written exactly once by a later save. An unknown
 * component format version must be refused on load. Measurement-order files are parsed and checked
 * against the sensor count.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ImpedRender.Library.FileFormats;
using ImpedRender.Library.Model;
using ImpedRender.Library.Model.SensorLayoutShapes;
using ImpedRender.Library.Rendering;
using ImpedRender.Library.Rendering.Coord;
using Microsoft.Xna.Framework;
using Newtonsoft.Json.Linq;
using Xunit;
using Zennorio.Core;

namespace PrivoTo.Tests {
	public class ProjectFileTests {
		/// <summary>
		/// Each test instance gets its own folder; the archive's working files go to its "temp"
		/// subfolder.
		/// </summary>
		private readonly string dir = Directory.CreateTempSubdirectory().FullName;
		private readonly DotNetStorage files;
		private readonly DotNetStorage temp;

		public ProjectFileTests() {
			this.files = new DotNetStorage(this.dir);
			this.temp = new DotNetStorage(Path.Combine(this.dir, "temp"));
		}

		// A project as ProjectViewModel builds it, set to a file in the test directory.
		private ProjectArchive NewProject(out PrivoToLayerComponent layer, out PrivoToReadingLogsComponent logs) {
			var project = new ProjectArchive(SharpZipLibFactory.Default, this.temp, this.temp.RootDirectory);
			// Both components are registered on every new archive, so a reopened archive has the
			// same set to load into as the one that was saved.
			layer = PrivoToLayerComponent.CreateAndRegister(project);
			logs = PrivoToReadingLogsComponent.CreateAndRegister(project);
			project.File.Storage = this.files;
			project.File.Path = this.files.RootDirectory.Combine("oak.fae", false);
			return project;
		}

		private string ReadEntry(string entryName) {
			using (var zip = ZipFile.OpenRead(Path.Combine(this.dir, "oak.fae")))
			using (var reader = new StreamReader(zip.GetEntry(entryName).Open())) {
				return reader.ReadToEnd();
			}
		}

		[Fact]
		public void SavedProjectOpensWithLayoutMeasurementsRenderDataAndLogs() {
			var project = NewProject(out var layer, out var logs);
			layer.SensorLayout.ChangeSensorShape(typeof(EllipseSensorLayout), 20);
			layer.SensorLayout.Shape.SetParameter(SensorLayoutParameterNames.Diagonal1InCM, 41.5);
			var output = Directory.CreateDirectory(Path.Combine(this.dir, "output")).FullName;
			// Each line lists four sensor numbers, in the A B M N order named in the expanded
			// file's header.
			File.WriteAllText(Path.Combine(output, FileNames.MeasurementOrder), "1 4 2 3 \r\n2 5 3 4 \r\n");
			var values = new[] { 12.5f, 0.1f };
			PrivoToMeasurementComponent.WriteFixedMeasurementDataDat(ref values, Path.Combine(output, FileNames.MeasurementData));
			File.WriteAllText(Path.Combine(output, FileNames.ExpandedMeasurementData), "A B M N Roa\r\n1 4 2 3 12.5\r\n2 5 3 4 0.1\r\n");
			// The three files must be accepted for the project to hold the measurement.
			Assert.True(layer.Measurement.PrepareAddMeasurementDataFiles(output));
			// Three sensors, one triangle and one resistance, all in metres and ohms.
			var data = new PrivoTo2DRendererComponent.RawData(
				new[] { new Descartes2D(0.1f, 0.2f), new Descartes2D(-0.3f, 0f), new Descartes2D(0f, -0.25f) },
				new[] { new Triangle2D<Descartes2D>(new Descartes2D(0.1f, 0.2f), new Descartes2D(-0.3f, 0f), new Descartes2D(0f, -0.25f), new Color(255, 16, 0)) },
				new[] { 123.25f });
			layer.Renderer.PrepareData(data);
			logs.AppendLine("reading started");
			project.File.Save();

			// A second archive over the same storage loads oak.fae from scratch.
			var opened = NewProject(out var openedLayer, out _);
			opened.File.Load();
			Assert.IsType<EllipseSensorLayout>(openedLayer.SensorLayout.Shape);
			Assert.Equal(20, openedLayer.SensorCount);
			Assert.Equal(41.5, openedLayer.SensorLayout.Shape.GetParameter(SensorLayoutParameterNames.Diagonal1InCM));
			Assert.Equal(2, openedLayer.Measurement.GetMeasurementCount());
			var extracted = Directory.CreateDirectory(Path.Combine(this.dir, "extracted")).FullName;
			openedLayer.Measurement.ExtractFilesTo(extracted);
			foreach (var name in new[] { FileNames.MeasurementOrder, FileNames.MeasurementData, FileNames.ExpandedMeasurementData }) {
				Assert.Equal(File.ReadAllBytes(Path.Combine(output, name)), File.ReadAllBytes(Path.Combine(extracted, name)));
			}
			Assert.Equal(data.SensorPositionsInM, openedLayer.Renderer.Data.SensorPositionsInM);
			Assert.Equal(data.TrianglesInM, openedLayer.Renderer.Data.TrianglesInM);
			Assert.Equal(data.ResistancesInOhm, openedLayer.Renderer.Data.ResistancesInOhm);
			// A log entry is a UTC ISO-8601 timestamp, a comma and the quoted text on a line of
			// its own.
			Assert.Matches("^\\d{4}-\\d\\d-\\d\\dT\\d\\d:\\d\\d:\\d\\dZ,\"reading started\"\r?\n$", ReadEntry("privoToReadingLogs/logs.csv"));
		}

		[Fact]
		public void SaveRulesForChangesLayoutOnlyProjectsAndLogs() {
			var project = NewProject(out var layer, out var logs);
			Assert.True(project.File.CanSave);
			layer.SensorCount = 18;
			Assert.True(project.Components.HaveChanged);
			logs.AppendLine("first");
			// Saving to a temporary file leaves HaveChanged set; only Save clears it.
			project.File.SaveToTemporaryFile();
			Assert.True(project.Components.HaveChanged);
			project.File.Save();
			Assert.False(project.Components.HaveChanged);
			logs.AppendLine("second");
			// The second save must keep "first" and add "second" after it.
			project.File.Save();
			// Lines are split on '\n'; the part before the first comma (the timestamp) is dropped
			// and the trailing '\r' is trimmed.
			var lines = ReadEntry("privoToReadingLogs/logs.csv").Split('\n', StringSplitOptions.RemoveEmptyEntries);
			Assert.Equal(new[] { "\"first\"", "\"second\"" }, lines.Select(line => line.Substring(line.IndexOf(',') + 1).TrimEnd()));
		}

		/// <summary>
		/// Test helper: appends a log line while the project saves, as a reading on another thread may.
		/// </summary>
		private sealed class LogsDuringSave : ProjectComponentBase {
			/// <summary>
			/// OnSaving appends to this log during each save; it saves no JSON of its own.
			/// </summary>
			private readonly PrivoToReadingLogsComponent logs;
			public LogsDuringSave(PrivoToReadingLogsComponent logs) : base("logsDuringSave", "logsDuringSave") { this.logs = logs; }
			public override bool CanSave => true;
			protected override void OnReset() { }
			protected override void OnLoading(int componentFormatVersionFound, JObject json) { }
			protected override void OnSaving(out int componentFormatVersion, out JObject json) {
				componentFormatVersion = 1;
				json = null;
				this.logs.AppendLine("during save");
			}
			protected override void OnSaved() { }
		}

		[Fact]
		public void LineLoggedWhileSavingIsWrittenByTheNextSave() {
			var project = NewProject(out _, out var logs);
			// This component runs during every save, so each Save adds another "during save" line.
			project.Components.Add(new LogsDuringSave(logs));
			logs.AppendLine("before");
			// The line added during the first save is not in that save's file; the second save
			// writes it. The one added during the second save waits, so the file holds exactly two
			// lines.
			project.File.Save();
			project.File.Save();
			var lines = ReadEntry("privoToReadingLogs/logs.csv").Split('\n', StringSplitOptions.RemoveEmptyEntries);
			Assert.Equal(new[] { "\"before\"", "\"during save\"" }, lines.Select(line => line.Substring(line.IndexOf(',') + 1).TrimEnd()));
		}

		[Fact]
		public void SaveThatCannotCreateItsTargetLeavesTheLogsForTheNextSave() {
			var project = NewProject(out _, out var logs);
			logs.AppendLine("once");
			// A directory at the target path makes Save throw. After it is removed, "once" must be
			// written exactly one time, neither lost nor repeated.
			var target = Directory.CreateDirectory(Path.Combine(this.dir, "oak.fae"));
			Assert.ThrowsAny<Exception>(() => project.File.Save());
			target.Delete();
			project.File.Save();
			Assert.Single(ReadEntry("privoToReadingLogs/logs.csv").Split('\n', StringSplitOptions.RemoveEmptyEntries));
		}

		[Fact]
		public void ComponentVersionNotKnownIsRefused() {
			NewProject(out _, out _).File.Save();
			using (var zip = ZipFile.Open(Path.Combine(this.dir, "oak.fae"), ZipArchiveMode.Update)) {
				var entry = zip.GetEntry("project.json");
				JObject manifest;
				using (var reader = new StreamReader(entry.Open())) {
					manifest = JObject.Parse(reader.ReadToEnd());
				}
				// The sensorLayout component's format version in project.json is raised to 2.
				manifest["components"].First(c => (string)c["name"] == "sensorLayout")["formatVersion"] = 2;
				// Deleting and re-creating the entry replaces its whole content.
				entry.Delete();
				using (var writer = new StreamWriter(zip.CreateEntry("project.json").Open())) {
					writer.Write(manifest.ToString());
				}
			}
			Assert.Throws<FormatException>(() => NewProject(out _, out _).File.Load());
		}

		[Fact]
		public void MeasurementOrderIsReadAndChecked() {
			var path = Path.Combine(this.dir, FileNames.MeasurementOrder);
			// Lines end with a space and CRLF, yet ToString is expected to return them trimmed.
			File.WriteAllText(path, "8 6 2 4 \r\n1 4 2 3 \r\n");
			var order = PrivoToMeasurementComponent.LoadMeasurementOrder(path);
			Assert.Equal(new[] { "8 6 2 4", "1 4 2 3" }, order.Select(abmn => abmn.ToString()));
			Assert.True(PrivoToMeasurementComponent.IsValidMeasurementOrder(order, 8));
			// Sensor 8 does not exist when there are only 6 sensors.
			Assert.False(PrivoToMeasurementComponent.IsValidMeasurementOrder(order, 6));
			// Sensor 4 is used twice in one line, so the order is invalid.
			File.WriteAllText(path, "1 4 2 4 \r\n");
			Assert.False(PrivoToMeasurementComponent.IsValidMeasurementOrder(PrivoToMeasurementComponent.LoadMeasurementOrder(path), 8));
		}
	}
}
