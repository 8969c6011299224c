// Placeholder for Zennorio.Core.ErrorReport.ErrorReportProject (a project archive of an error report's entries, with
// ProjectArchive's File API), until it is written over 008's ProjectArchive: only the File members ApiSession calls,
// and AddEntry for the report's entries. Delete this folder then.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Zennorio.Core.ErrorReport
{
	public class ErrorReportProject
	{
		public class ProjectFile
		{
			private readonly ErrorReportProject project;

			internal ProjectFile(ErrorReportProject project)
			{
				this.project = project;
			}

			public IPlatformStorage Storage { get; set; }

			public IStoragePath Path { get; set; }

			/// <summary>
			/// Gets whether the report holds anything to save.
			/// </summary>
			public bool CanSave
				=> this.project.entries.Count > 0;

			/// <summary>
			/// Writes the entries as a zip to <see cref="Path"/> in <see cref="Storage"/>.
			/// </summary>
			public void Save()
			{
				using(var buffer = new MemoryStream())
				{
					using(var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
					{
						foreach(var entry in this.project.entries)
						{
							using(var stream = zip.CreateEntry(entry.Key).Open())
								stream.Write(entry.Value, 0, entry.Value.Length);
						}
					}

					this.Storage.WriteAllBytes(this.Path, buffer.ToArray());
				}
			}
		}

		private readonly List<KeyValuePair<string, byte[]>> entries = new List<KeyValuePair<string, byte[]>>();

		public ErrorReportProject()
		{
			this.File = new ProjectFile(this);
		}

		public ProjectFile File { get; }

		public void AddEntry(string entryName, byte[] content)
			=> this.entries.Add(new KeyValuePair<string, byte[]>(entryName, content));
	}
}
