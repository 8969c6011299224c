using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Zennorio.Core.ErrorReport
{
	/// <summary>
	/// The zip of an error report: a project archive whose one component "errorReport" holds the report's entries as
	/// its data files ("errorReport/&lt;entry name&gt;" in the zip) and lists their names in its JSON.
	/// </summary>
	public class ErrorReportProject : ProjectArchive
	{
		private readonly EntriesComponent entries = new EntriesComponent();

		public ErrorReportProject()
			: this(new MemoryStorage())
		{
		}

		private ErrorReportProject(MemoryStorage temporaryStorage)
			: base(SharpZipLibFactory.Default, temporaryStorage, temporaryStorage.RootDirectory)
		{
			this.Components.Add(this.entries);
		}

		/// <summary>
		/// Adds an entry (or replaces the one of that name); the stream is read and disposed.
		/// </summary>
		public void AddEntry(string entryName, Stream content)
			=> this.entries.Add(entryName, content);

		private sealed class EntriesComponent : ProjectComponentBase
		{
			private readonly List<string> entryNames = new List<string>();

			public EntriesComponent()
				: base("errorReport", "errorReport")
			{
			}

			/// <summary>
			/// A report without entries has nothing to tell.
			/// </summary>
			public override bool CanSave
			{
				get
				{
					lock(this.entryNames)
						return this.entryNames.Count > 0;
				}
			}

			public void Add(string entryName, Stream content)
			{
				this.DataFiles.PrepareAddFile(content, entryName, true);

				lock(this.entryNames)
				{
					if(!this.entryNames.Contains(entryName))
						this.entryNames.Add(entryName);
				}
			}

			protected override void OnReset()
			{
				lock(this.entryNames)
					this.entryNames.Clear();
			}

			protected override void OnLoading(int componentFormatVersionFound, JObject json)
			{
				lock(this.entryNames)
					this.entryNames.AddRange(json["entries"].Values<string>());
			}

			protected override void OnSaving(out int componentFormatVersion, out JObject json)
			{
				componentFormatVersion = 1;

				lock(this.entryNames)
					json = new JObject(new JProperty("entries", new JArray(this.entryNames)));
			}

			protected override void OnSaved()
			{
			}
		}
	}
}
