/*
 * Maps slash-separated relative storage paths onto files below a root directory of the local disk.
 * Each member turns the path into a full disk path with ToFullPath and then calls the .NET file
 * API. Paths coming back from GetEntries are made relative to the root again, with '/' as
 * separator.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Zennorio.Core
{
    /// <summary>
    /// A storage on the local file system, rooted at a directory.
    /// </summary>
    public class DotNetStorage : IPlatformStorage
    {
        private readonly string rootDirectoryPath;

        public DotNetStorage(string rootDirectory)
        {
            this.rootDirectoryPath = rootDirectory;
        }

        public IStoragePath RootDirectory { get; } = new StoragePath(string.Empty);

        public IEnumerable<IStoragePath> GetEntries(IStoragePath directory, bool recursive)
        {
            // A missing directory gives an empty array instead of an exception. ToArray finishes
            // the list before it returns, so the caller can delete entries while looping.
            var directoryPath = this.ToFullPath(directory);
            if (!Directory.Exists(directoryPath))
            {
                return new IStoragePath[0];
            }
            // Lists files and directories alike. With root "C:\tmp", the entry "C:\tmp\a\b.txt"
            // comes back as "a/b.txt".
            return Directory.GetFileSystemEntries(directoryPath, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Select(entry => (IStoragePath)new StoragePath(Path.GetRelativePath(this.rootDirectoryPath, entry).Replace(Path.DirectorySeparatorChar, '/')))
                .ToArray();
        }

        public void Delete(IStoragePath path, bool recursive)
        {
            var fullPath = this.ToFullPath(path);
            // Directories are checked first. A path that is neither a directory nor a file is
            // skipped.
            if (Directory.Exists(fullPath))
            {
                Directory.Delete(fullPath, recursive);
            }
            else if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
            }
        }

        public bool Exists(IStoragePath path)
        {
            var fullPath = this.ToFullPath(path);
            return File.Exists(fullPath) || Directory.Exists(fullPath);
        }

        public Stream OpenRead(IStoragePath path)
        {
            return File.OpenRead(this.ToFullPath(path));
        }

        public Stream Create(IStoragePath path)
        {
            var fullPath = this.ToFullPath(path);
            // Creates any missing parent directories. FileMode.Create then empties an existing
            // file.
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
            return new FileStream(fullPath, FileMode.Create, FileAccess.Write);
        }

        private string ToFullPath(IStoragePath path)
        {
            // Turns '/' into the platform separator and joins the result to the root.
            return Path.Combine(this.rootDirectoryPath, StoragePath.Of(path).Replace('/', Path.DirectorySeparatorChar));
        }
    }
}
