/*
 * Keeps files as byte arrays in a dictionary keyed by their relative path. Directories are not
 * stored: a directory exists while some key starts with its path plus "/". Every access locks the
 * dictionary, so several threads can use the storage. Written content is stored only when the
 * stream returned by Create is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Zennorio.Core
{
    /// <summary>
    /// A storage in memory, e.g. for zipping a project without a disk file. Directories exist through the files
    /// below them, so <see cref="GetEntries"/> lists files only.
    /// </summary>
    public sealed class MemoryStorage : IPlatformStorage, IDisposable
    {
        private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>(StringComparer.Ordinal);

        public IStoragePath RootDirectory { get; } = new StoragePath(string.Empty);

        /// <summary>
        /// Without recursive, only keys with no further '/' after the prefix are kept. With prefix
        /// "a/", "a/c" is kept but "a/b/c" is not.
        /// </summary>
        public IEnumerable<IStoragePath> GetEntries(IStoragePath directory, bool recursive)
        {
            var prefix = ToPrefix(directory);
            lock (this.files)
            {
                return this.files.Keys
                    .Where(key => key.StartsWith(prefix, StringComparison.Ordinal) && (recursive || key.IndexOf('/', prefix.Length) < 0))
                    .Select(key => (IStoragePath)new StoragePath(key))
                    .ToArray();
            }
        }

        /// <summary>
        /// Removes the exact key first. With recursive, every key under the prefix goes too.
        /// Without it, the files under a directory path stay, so that directory still exists.
        /// </summary>
        public void Delete(IStoragePath path, bool recursive)
        {
            var prefix = ToPrefix(path);
            lock (this.files)
            {
                this.files.Remove(StoragePath.Of(path));
                if (recursive)
                {
                    foreach (var key in this.files.Keys.Where(key => key.StartsWith(prefix, StringComparison.Ordinal)).ToArray())
                    {
                        this.files.Remove(key);
                    }
                }
            }
        }

        public bool Exists(IStoragePath path)
        {
            var prefix = ToPrefix(path);
            lock (this.files)
            {
                // The root always exists. Any other path exists as a file key or as a directory
                // with at least one file below it.
                return prefix.Length == 0 || this.files.ContainsKey(StoragePath.Of(path)) || this.files.Keys.Any(key => key.StartsWith(prefix, StringComparison.Ordinal));
            }
        }

        public Stream OpenRead(IStoragePath path)
        {
            lock (this.files)
            {
                if (!this.files.TryGetValue(StoragePath.Of(path), out var content))
                {
                    throw new FileNotFoundException($"No such file: \"{StoragePath.Of(path)}\"!");
                }
                // A read-only stream over the stored array.
                return new MemoryStream(content, false);
            }
        }

        public Stream Create(IStoragePath path)
        {
            // Nothing is stored until this stream is disposed. Then it replaces any earlier file
            // under the same key.
            return new FileContentStream(this, StoragePath.Of(path));
        }

        public void Dispose()
        {
            lock (this.files)
            {
                this.files.Clear();
            }
        }

        private static string ToPrefix(IStoragePath directory)
        {
            var relativePath = StoragePath.Of(directory);
            // The trailing "/" keeps "ab/x" from matching directory "a". The root stays empty, so
            // every key matches it.
            return relativePath.Length == 0 ? relativePath : relativePath + "/";
        }

        /// <summary>
        /// Stores what was written once it is disposed.
        /// </summary>
        private sealed class FileContentStream : MemoryStream
        {
            private readonly MemoryStorage storage;
            private readonly string key;

            internal FileContentStream(MemoryStorage storage, string key)
            {
                this.storage = storage;
                this.key = key;
            }

            protected override void Dispose(bool disposing)
            {
                // CanRead turns false once the stream is closed, so a second Dispose does not
                // store the content again.
                if (disposing && this.CanRead)
                {
                    lock (this.storage.files)
                    {
                        this.storage.files[this.key] = this.ToArray();
                    }
                }
                base.Dispose(disposing);
            }
        }
    }
}
