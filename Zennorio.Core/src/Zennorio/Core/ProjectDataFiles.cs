using System;
using System.Collections.Generic;
using System.IO;

namespace Zennorio.Core
{
    /// <summary>
    /// The files of one component. The saved files are the archive's working copy; adds and deletes are prepared
    /// and written into it at the next save.
    /// </summary>
    public sealed class ProjectDataFiles
    {
        // A null content is a prepared delete.
        private readonly Dictionary<string, byte[]> preparedFiles = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        private IPlatformStorage storage;
        private IStoragePath directory;

        internal void Attach(IPlatformStorage workingStorage, IStoragePath workingDirectory)
        {
            this.storage = workingStorage;
            this.directory = workingDirectory;
        }

        internal IStoragePath Directory => this.directory;

        /// <summary>
        /// Takes the stream over and reads it from its start.
        /// </summary>
        public void PrepareAddFile(Stream content, string fileName, bool overwriteIfExists)
        {
            if (content == null)
            {
                throw new ArgumentNullException(nameof(content));
            }
            var copy = new MemoryStream();
            using (content)
            {
                if (content.CanSeek)
                {
                    content.Position = 0;
                }
                content.CopyTo(copy);
            }
            lock (this.preparedFiles)
            {
                if (!overwriteIfExists && this.FileExists(fileName, true, true))
                {
                    throw new IOException($"The file \"{fileName}\" already exists!");
                }
                this.preparedFiles[fileName] = copy.ToArray();
            }
        }

        public void PrepareDeleteFile(string fileName)
        {
            lock (this.preparedFiles)
            {
                this.preparedFiles[fileName] = null;
            }
        }

        /// <summary>
        /// Whether the file is among the saved files, or, with <paramref name="searchPrepared"/>, will be after the
        /// prepared changes.
        /// </summary>
        public bool FileExists(string fileName, bool searchSaved, bool searchPrepared = false)
        {
            lock (this.preparedFiles)
            {
                if (searchPrepared && this.preparedFiles.TryGetValue(fileName, out var content))
                {
                    return content != null;
                }
                return searchSaved && this.storage.Exists(this.directory.Combine(fileName, false));
            }
        }

        /// <summary>
        /// Reads a saved file; the reader may dispose the stream.
        /// </summary>
        public void ReadFile(string fileName, Action<Stream> reader)
        {
            lock (this.preparedFiles)
            {
                using (var stream = this.storage.OpenRead(this.directory.Combine(fileName, false)))
                {
                    reader(stream);
                }
            }
        }

        internal void ApplyPrepared()
        {
            lock (this.preparedFiles)
            {
                foreach (var file in this.preparedFiles)
                {
                    var path = this.directory.Combine(file.Key, false);
                    if (file.Value == null)
                    {
                        this.storage.Delete(path, false);
                    }
                    else
                    {
                        using (var target = this.storage.Create(path))
                        {
                            target.Write(file.Value, 0, file.Value.Length);
                        }
                    }
                }
                this.preparedFiles.Clear();
            }
        }

        internal void DiscardPrepared()
        {
            lock (this.preparedFiles)
            {
                this.preparedFiles.Clear();
            }
        }
    }
}
