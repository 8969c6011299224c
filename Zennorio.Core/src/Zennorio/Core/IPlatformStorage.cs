using System.Collections.Generic;
using System.IO;

namespace Zennorio.Core
{
    /// <summary>
    /// A store of files and directories.
    /// </summary>
    public interface IPlatformStorage
    {
        IStoragePath RootDirectory { get; }

        /// <summary>
        /// The entries below a directory, as a finished list: the caller may delete them while looping over it.
        /// A missing directory has none.
        /// </summary>
        IEnumerable<IStoragePath> GetEntries(IStoragePath directory, bool recursive);

        /// <summary>
        /// Deletes a file or a directory; a path that no longer exists is passed over.
        /// </summary>
        void Delete(IStoragePath path, bool recursive);

        bool Exists(IStoragePath path);

        Stream OpenRead(IStoragePath path);

        /// <summary>
        /// Creates or overwrites a file, together with the directories above it.
        /// </summary>
        Stream Create(IStoragePath path);
    }
}
