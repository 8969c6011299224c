using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json.Linq;

using Zennorio.Core;
using ImpedRender.Library.Model;
using ImpedRender.Library.Model.SensorLayoutShapes;

namespace LayoutRender.WindowsDX
{
	/// <summary>
	/// Reads the sensor layouts of an ArborSonic3D project (.f3d). Its project files are project
	/// archives like PrivoTo's: each layer is a sensor-layout component, named by its layer.
	/// </summary>
	public static class ArborSonic3DProject
	{
		private const string ManifestEntryName = "project.json";

		/// <summary>
		/// The layers in the order the file holds them, each with its name and sensor layout.
		/// </summary>
		/// <exception cref="InvalidDataException">The file is not a zip.</exception>
		/// <exception cref="FormatException">The file is not a project, or a layer is of a format not known.</exception>
		public static List<KeyValuePair<string, ISensorLayoutShape>> ImportFrom(string f3dPath)
		{
			string fullPath = Path.GetFullPath(f3dPath);

			string[] layerNames;
			using (var zip = ZipFile.OpenRead(fullPath))
			{
				var manifestEntry = zip.GetEntry(ManifestEntryName) ?? throw new FormatException("Not a project file!");
				using (var reader = new StreamReader(manifestEntry.Open()))
				{
					layerNames = ((JArray)JObject.Parse(reader.ReadToEnd())["components"])
						.Where(component => (string)component["type"] == SensorLayoutComponent.ComponentType)
						.Select(component => (string)component["name"])
						.ToArray();
				}
			}

			using (var temporaryStorage = new MemoryStorage())
			using (var project = new ProjectArchive(SharpZipLibFactory.Default, temporaryStorage, temporaryStorage.RootDirectory))
			{
				var layers = layerNames.Select(name => new SensorLayoutComponent(name)).ToArray();
				foreach (var layer in layers)
				{
					project.Components.Add(layer);
				}

				var storage = new DotNetStorage(Path.GetDirectoryName(fullPath));
				project.File.Storage = storage;
				project.File.Path = storage.RootDirectory.Combine(Path.GetFileName(fullPath), false);
				project.File.Load();

				return layers.Select((layer, index) => new KeyValuePair<string, ISensorLayoutShape>(layerNames[index], layer.Shape)).ToList();
			}
		}
	}
}
