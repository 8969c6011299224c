using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zennorio.Core
{
    /// <summary>
    /// A project saved as a zip: "project.json" holds each component's type, name, format version and JSON, and
    /// "&lt;component name&gt;/&lt;file name&gt;" its data files. The saved data files are kept as a working copy in a
    /// directory of its own (unique name) in the temporary storage, which <see cref="Dispose"/> deletes.
    /// Saving, loading and the data files may be used from several threads.
    /// </summary>
    public class ProjectArchive : IProject, IDisposable
    {
        private const string ManifestEntryName = "project.json";
        private const int FormatVersion = 1;

        private readonly object syncRoot = new object();
        private readonly SharpZipLibFactory zipFactory;
        private readonly IPlatformStorage temporaryStorage;
        private readonly IStoragePath workingDirectory;
        private readonly List<ProjectComponentBase> components = new List<ProjectComponentBase>();

        public ProjectArchive(SharpZipLibFactory zipFactory, IPlatformStorage temporaryStorage, IStoragePath temporaryDirectory)
        {
            this.zipFactory = zipFactory ?? throw new ArgumentNullException(nameof(zipFactory));
            this.temporaryStorage = temporaryStorage ?? throw new ArgumentNullException(nameof(temporaryStorage));
            this.workingDirectory = (temporaryDirectory ?? throw new ArgumentNullException(nameof(temporaryDirectory))).Combine(Guid.NewGuid().ToString("N"), true);
            this.File = new ProjectFile(this);
            this.Components = new ProjectComponentCollection(this);
        }

        public ProjectFile File { get; }

        public ProjectComponentCollection Components { get; }

        public T FindComponent<T>(string componentType, StringComparer comparer) where T : ProjectComponentBase
        {
            return this.GetComponents().OfType<T>().FirstOrDefault(component => comparer.Equals(component.ComponentTypeName, componentType));
        }

        public void Dispose()
        {
            lock (this.syncRoot)
            {
                this.temporaryStorage.Delete(this.workingDirectory, recursive: true);
            }
        }

        internal void Add(ProjectComponentBase component)
        {
            if (component == null)
            {
                throw new ArgumentNullException(nameof(component));
            }
            component.DataFiles.Attach(this.temporaryStorage, this.FilesDirectory.Combine(component.ComponentName, true));
            lock (this.components)
            {
                this.components.Add(component);
            }
        }

        internal ProjectComponentBase[] GetComponents()
        {
            lock (this.components)
            {
                return this.components.ToArray();
            }
        }

        internal bool CanSave => this.GetComponents().All(component => !component.IsRequiredComponent || component.CanSave);

        private IStoragePath FilesDirectory => this.workingDirectory.Combine("files", true);

        internal void SaveToTemporaryFile()
        {
            this.Save(this.temporaryStorage, this.workingDirectory.Combine("temporary.fae", false), true);
        }

        /// <summary>
        /// Runs OnSaving, applies the prepared data files, writes the zip and runs OnSaved. The project file needs
        /// every required component to be able to save, and afterwards the components count as unchanged since the
        /// state saved; a temporary file leaves the changed flags as they were.
        /// </summary>
        internal void Save(IPlatformStorage storage, IStoragePath path, bool temporary)
        {
            if (storage == null || path == null)
            {
                throw new InvalidOperationException("The project file is not set!");
            }
            lock (this.syncRoot)
            {
                var all = this.GetComponents();
                if (!temporary && all.Any(component => component.IsRequiredComponent && !component.CanSave))
                {
                    throw new InvalidOperationException("The project cannot be saved: a required component is not complete!");
                }
                // The target is opened before the components prepare, so a target that cannot be
                // opened changes nothing.
                var output = storage.Create(path);
                var changeCounts = all.Select(component => component.ChangeCount).ToArray();
                var saved = all.Where(component => component.IsRequiredComponent || component.CanSave).ToArray();

                var manifestComponents = new JArray();
                foreach (var component in saved)
                {
                    component.OnSaving(out int componentFormatVersion, out JObject json);
                    manifestComponents.Add(new JObject(
                        new JProperty("type", component.ComponentTypeName),
                        new JProperty("name", component.ComponentName),
                        new JProperty("formatVersion", componentFormatVersion),
                        new JProperty("data", json ?? new JObject())
                    ));
                }
                foreach (var component in all)
                {
                    component.DataFiles.ApplyPrepared();
                }

                var manifest = Encoding.UTF8.GetBytes(new JObject(
                    new JProperty("formatVersion", FormatVersion),
                    new JProperty("components", manifestComponents)
                ).ToString(Formatting.Indented));
                var sources = new Dictionary<string, IStoragePath>();
                foreach (var component in saved)
                {
                    foreach (var file in this.temporaryStorage.GetEntries(component.DataFiles.Directory, false))
                    {
                        sources[component.ComponentName + "/" + file.Name] = file;
                    }
                }
                this.zipFactory.Write(output, new[] { ManifestEntryName }.Concat(sources.Keys), (entryName, entry) =>
                {
                    if (entryName == ManifestEntryName)
                    {
                        entry.Write(manifest, 0, manifest.Length);
                        return;
                    }
                    using (var source = this.temporaryStorage.OpenRead(sources[entryName]))
                    {
                        source.CopyTo(entry);
                    }
                });

                foreach (var component in saved)
                {
                    component.OnSaved();
                }
                if (!temporary)
                {
                    for (int i = 0; i < all.Length; i++)
                    {
                        all[i].MarkAsUnchanged(changeCounts[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the working copy with the file's data files, resets every component and loads those in the
        /// file; afterwards nothing counts as changed.
        /// </summary>
        internal void Load(IPlatformStorage storage, IStoragePath path)
        {
            if (storage == null || path == null)
            {
                throw new InvalidOperationException("The project file is not set!");
            }
            lock (this.syncRoot)
            {
                var all = this.GetComponents();
                JObject manifest = null;
                this.temporaryStorage.Delete(this.FilesDirectory, recursive: true);
                this.zipFactory.Read(storage.OpenRead(path), (entryName, entry) =>
                {
                    if (entryName == ManifestEntryName)
                    {
                        using (var reader = new StreamReader(entry, Encoding.UTF8, true, 1024, leaveOpen: true))
                        {
                            manifest = JObject.Parse(reader.ReadToEnd());
                        }
                        return;
                    }
                    var separator = entryName.IndexOf('/');
                    var owner = separator < 0 ? null : all.FirstOrDefault(component => component.ComponentName == entryName.Substring(0, separator));
                    if (owner != null)
                    {
                        using (var target = this.temporaryStorage.Create(owner.DataFiles.Directory.Combine(entryName.Substring(separator + 1), false)))
                        {
                            entry.CopyTo(target);
                        }
                    }
                });
                if (manifest == null)
                {
                    throw new FormatException("Not a project file!");
                }
                var formatVersionFound = (int)manifest["formatVersion"];
                if (formatVersionFound != FormatVersion)
                {
                    throw new FormatException($"Unknown project format version: {formatVersionFound}! (Expected: {FormatVersion})");
                }

                foreach (var component in all)
                {
                    component.DataFiles.DiscardPrepared();
                    component.OnReset();
                }
                var entries = ((JArray)manifest["components"]).Cast<JObject>().ToArray();
                foreach (var component in all)
                {
                    var entry = entries.FirstOrDefault(e => (string)e["type"] == component.ComponentTypeName && (string)e["name"] == component.ComponentName);
                    if (entry != null)
                    {
                        component.OnLoading((int)entry["formatVersion"], (JObject)entry["data"]);
                    }
                }
                foreach (var component in all)
                {
                    component.MarkAsUnchanged(component.ChangeCount);
                }
            }
        }
    }

    /// <summary>
    /// Where the project is saved (<see cref="Storage"/> and <see cref="Path"/>, null until set) and the save and
    /// load of it.
    /// </summary>
    public class ProjectFile
    {
        private readonly ProjectArchive archive;

        internal ProjectFile(ProjectArchive archive)
        {
            this.archive = archive;
        }

        public IPlatformStorage Storage { get; set; }

        public IStoragePath Path { get; set; }

        /// <summary>
        /// Whether every required component can be saved; the file need not be set.
        /// </summary>
        public bool CanSave => this.archive.CanSave;

        /// <summary>
        /// Saves to <see cref="Storage"/>/<see cref="Path"/>; afterwards the components count as unchanged.
        /// </summary>
        public void Save()
        {
            this.archive.Save(this.Storage, this.Path, false);
        }

        /// <exception cref="FormatException">A component or the file is of a format version not known.</exception>
        public void Load()
        {
            this.archive.Load(this.Storage, this.Path);
        }

        /// <summary>
        /// The same save into the temporary storage: <see cref="Path"/> stays, and so do the changed flags.
        /// </summary>
        public void SaveToTemporaryFile()
        {
            this.archive.SaveToTemporaryFile();
        }
    }

    /// <summary>
    /// The components of a project, in the order they were added (which is the order they are loaded in).
    /// </summary>
    public class ProjectComponentCollection
    {
        private readonly ProjectArchive archive;

        internal ProjectComponentCollection(ProjectArchive archive)
        {
            this.archive = archive;
        }

        public void Add(ProjectComponentBase component)
        {
            this.archive.Add(component);
        }

        public bool HaveChanged => this.archive.GetComponents().Any(component => component.HasChanged);

        public void MarkAllAsUnchanged()
        {
            foreach (var component in this.archive.GetComponents())
            {
                component.MarkAsUnchanged(component.ChangeCount);
            }
        }
    }
}
