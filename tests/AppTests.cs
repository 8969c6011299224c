/*
 * Checks four application-level pieces on disk: reading every layer back from a saved project
 * archive, saving an error report that keeps the exception's type and message, emptying the output
 * folder, and loading the colour schemes shipped beside the test binaries. The first test builds
 * and saves a project in a temporary directory and then imports it by path. The others work in
 * fixed shared folders, so they compare or clean up what they add.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;
using Zennorio.Core;
using ImpedRender.Library.Model;
using ImpedRender.Library.Model.SensorLayoutShapes;
using ImpedRender.Library.ViewModel;
using LayoutRender.WindowsDX;

namespace PrivoTo.Tests {
	public class AppTests {
		[Fact]
		public void ArborSonic3DImportReadsEveryLayerOfAProjectArchive() {
			var dir = Directory.CreateTempSubdirectory().FullName;
			var storage = new DotNetStorage(dir);
			// The archive is disposed at the end of the using block, so the saved file is closed
			// before it is imported.
			using (var project = new ProjectArchive(SharpZipLibFactory.Default, storage, storage.RootDirectory.Combine("temp", true))) {
				var trunk = new SensorLayoutComponent("Trunk 1 m");
				var crown = new SensorLayoutComponent("Crown");
				project.Components.Add(trunk);
				project.Components.Add(crown);
				// The ellipse layout has 20 sensors and its D1 parameter set to 80; the import
				// must bring back the shape type, the count and the parameter.
				trunk.ChangeSensorShape(typeof(EllipseSensorLayout), 20);
				trunk.Shape.SetParameter("D1", 80);
				crown.ChangeSensorShape(typeof(CircleSensorLayout), 16);
				project.File.Storage = storage;
				project.File.Path = storage.RootDirectory.Combine("tree.f3d", false);
				project.File.Save();
			}

			var layers = ArborSonic3DProject.ImportFrom(Path.Combine(dir, "tree.f3d"));

			// Layers must come back in the order the components were added, each keyed by its
			// component name.
			Assert.Equal(new[] { "Trunk 1 m", "Crown" }, layers.Select(layer => layer.Key));
			Assert.IsType<EllipseSensorLayout>(layers[0].Value);
			Assert.Equal(20, layers[0].Value.SensorCount);
			Assert.Equal(80, layers[0].Value.GetParameter("D1"));
			Assert.IsType<CircleSensorLayout>(layers[1].Value);

			// A plain text file under the same extension must fail to import; any exception type
			// passes.
			File.WriteAllText(Path.Combine(dir, "notes.f3d"), "not a project");
			Assert.ThrowsAny<Exception>(() => ArborSonic3DProject.ImportFrom(Path.Combine(dir, "notes.f3d")));
		}

		[Fact]
		public void ErrorReportIsKeptWithTheException() {
			// The reports folder is shared, so the test finds its own report as the file that was
			// not there before, and deletes it in the finally block.
			var dir = PrivoToErrorReport.ErrorReportsDirPath;
			Directory.CreateDirectory(dir);
			var before = Directory.GetFiles(dir);

			var report = PrivoToErrorReport.FromException(new InvalidOperationException("sensor 7 lost"), false);
			Assert.True(report.TrySave());

			var saved = Directory.GetFiles(dir).Except(before).Single();
			try {
				using (var zip = ZipFile.OpenRead(saved))
				using (var reader = new StreamReader(zip.GetEntry("errorReport/info.txt").Open())) {
					string info = reader.ReadToEnd();
					Assert.Contains("InvalidOperationException", info);
					Assert.Contains("sensor 7 lost", info);
				}
			} finally {
				File.Delete(saved);
			}
		}

		[Fact]
		public void CleaningTheOutputFolderEmptiesIt() {
			// Both a subfolder and a file are placed in the output folder, so cleaning must remove
			// directories as well as files.
			Directory.CreateDirectory(Path.Combine(OutputViewModel.OutputDirectoryPath, "trial"));
			File.WriteAllText(Path.Combine(OutputViewModel.OutputDirectoryPath, "points.dat"), "0 0");

			new OutputViewModel(new ImmediateUIThread()).CleanOutputDirectory();

			Assert.Empty(Directory.GetFileSystemEntries(OutputViewModel.OutputDirectoryPath));
		}

		[Fact]
		public void ShippedColorSchemesLoadAndHoldRainbow() {
			// The schemes are read from a colorschemes folder in the build output, so the scheme
			// files must be copied there.
			var schemes = ColorSchemeViewModel.LoadFromDirectory(Path.Combine(AppContext.BaseDirectory, "colorschemes"));

			Assert.Contains(schemes, scheme => scheme.Name == "rainbow");
		}
	}
}
