/*
 * Keeps a path as its text below the root; Combine builds child paths, and Of reads the text back,
 * so every path passed to it must be a StoragePath.
 */
namespace Zennorio.Core
{
    /// <summary>
    /// The path of both storages: the parts below the root, joined by '/'.
    /// </summary>
    internal sealed class StoragePath : IStoragePath
    {
        internal StoragePath(string relativePath)
        {
            this.RelativePath = relativePath;
        }

        internal string RelativePath { get; }

        /// <summary>
        /// Without a '/', LastIndexOf gives -1, so the whole text is the name: "a/b" gives "b".
        /// </summary>
        public string Name => this.RelativePath.Substring(this.RelativePath.LastIndexOf('/') + 1);

        public IStoragePath Combine(string name, bool isDirectory)
        {
            // At the root the text is empty, so "a" stays "a" rather than "/a"; isDirectory leaves
            // the text unchanged.
            return new StoragePath(this.RelativePath.Length == 0 ? name : this.RelativePath + "/" + name);
        }

        internal static string Of(IStoragePath path)
        {
            return ((StoragePath)path).RelativePath;
        }
    }
}
