using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;

using Zennorio.Core;
using ImpedRender.Library;
using ImpedRender.Library.FileFormats;
using ImpedRender.Library.Rendering;
using ImpedRender.Library.Rendering.Coord;

namespace LayoutRender.WindowsDX
{
	/// <summary>
	/// Meshes the current layer's cross-section with distmesh (beside the program): the two sizes
	/// and the sensor positions (the boundary, in metres) go through its standard input, its
	/// "Progress: N" lines reach the progress, and it writes the mesh into a folder of its own, so
	/// a failed run leaves the output folder's geometry as it was.
	/// </summary>
	public class TriangulationViewModel : PropertyChangedBase
	{
		private static readonly string ExecutablePath = Path.GetFullPath(Path.Combine(OutputViewModel.AppExecutableDirectoryPath, "distmesh.exe"));
		private const string PointsFileName = "distmesh_points.dat";
		private const string TrianglesFileName = "distmesh_triangles.dat";

		private readonly MainViewModel mainVM;
		private readonly BackgroundProcessProgress progress;

		public TriangulationViewModel(IUIThreadHandler uiHandler, MainViewModel mainViewModel, BackgroundProcessProgress progress)
			: base(uiHandler)
		{
			this.mainVM = mainViewModel ?? throw new ArgumentNullException(nameof(mainViewModel));
			this.progress = progress ?? throw new ArgumentNullException(nameof(progress));
		}

		public double MaxSize { get; set; }

		public double InitSize { get; set; }

		/// <summary>
		/// The run's start and end, and on success the mesh in metres: every sensor position is a
		/// corner of it. Without success the triangles are null.
		/// </summary>
		public async Task<(BackgroundProcess.StartEndInfo, Triangle2D<Descartes2D>[])> RunDistmeshAsync()
		{
			var boundary = this.mainVM.ProjectViewModel.CurrentLayer.SensorLayoutViewModel.SensorPositionsInM;

			string workingDirectory = Path.Combine(OutputViewModel.OutputDirectoryPath, "distmesh");
			if (Directory.Exists(workingDirectory))
			{
				Directory.Delete(workingDirectory, true);
			}
			Directory.CreateDirectory(workingDirectory);

			var input = new StringBuilder();
			input.AppendLine(this.MaxSize.ToString("R", CultureInfo.InvariantCulture));
			input.AppendLine(this.InitSize.ToString("R", CultureInfo.InvariantCulture));
			foreach (var point in boundary)
			{
				input.Append(point.X.ToString("R", CultureInfo.InvariantCulture)).Append(' ').AppendLine(point.Y.ToString("R", CultureInfo.InvariantCulture));
			}

			var process = await BackgroundProcess.StartAsync(ExecutablePath, true, workingDirectory, input.ToString(), this.progress);
			await process.Task;
			var startEnd = (BackgroundProcess.StartEndInfo)process.StartEnd;
			if (!startEnd.End.Success)
			{
				return (startEnd, null);
			}

			var points = DatReader.ParsePoints(Path.Combine(workingDirectory, PointsFileName));
			var triangles = DatReader.ParseTriangles(Path.Combine(workingDirectory, TrianglesFileName), points, false, false);
			return (startEnd, triangles.Select(t => new Triangle2D<Descartes2D>(t.Item1, t.Item2, t.Item3, Color.White)).ToArray());
		}
	}
}
