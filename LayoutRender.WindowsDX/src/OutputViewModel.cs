using System;
using System.IO;
using System.Linq;

using Zennorio.Core;
using ImpedRender.Library.FileFormats;
using ImpedRender.Library.ViewModel;

namespace LayoutRender.WindowsDX
{
	/// <summary>
	/// The program's folders, and the output folder the solvers work in: the temporary and the
	/// output folder are siblings, so the project's temporary folder can be wiped without touching
	/// the output.
	/// </summary>
	public class OutputViewModel : PropertyChangedBase
	{
		private static readonly string TemporaryRootPath = Path.Combine(Path.GetTempPath(), "Zennorio", "PrivoTo");

		public OutputViewModel(IUIThreadHandler uiHandler)
			: base(uiHandler)
		{
		}

		public static string TemporaryAppDataDirectoryPath { get; } = Path.Combine(TemporaryRootPath, "temp");

		public static string OutputDirectoryPath { get; } = Path.Combine(TemporaryRootPath, "output");

		public static string PersistentAppDataDirectoryPath { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Zennorio", "PrivoTo");

		public static string AppExecutableDirectoryPath { get; } = AppContext.BaseDirectory;

		/// <summary>
		/// Deletes everything in the output folder, creating it when missing.
		/// </summary>
		public void CleanOutputDirectory()
		{
			var directory = Directory.CreateDirectory(OutputDirectoryPath);
			foreach (var file in directory.GetFiles())
			{
				file.Delete();
			}
			foreach (var subDirectory in directory.GetDirectories())
			{
				subDirectory.Delete(true);
			}
		}

		/// <summary>
		/// Writes the layer's geometry and resistances (when it has render data) and its
		/// measurement files into the output folder, where ImportData reads them back.
		/// </summary>
		public void WriteOutputFiles(LayerViewModel layer)
		{
			Directory.CreateDirectory(OutputDirectoryPath);

			var data = layer.RendererComponent.Data;
			if (data != null)
			{
				DatWriter.WriteTo(OutputDirectoryPath, data.TrianglesInM.ToArray(), data.ResistancesInOhm.ToArray(), data.SensorPositionsInM.ToArray());
			}

			layer.MeasurementComponent.ExtractFilesTo(OutputDirectoryPath);
		}
	}
}
