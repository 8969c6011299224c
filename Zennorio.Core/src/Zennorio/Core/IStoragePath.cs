namespace Zennorio.Core
{
    /// <summary>
    /// A path inside an <see cref="IPlatformStorage"/>, built from its <see cref="IPlatformStorage.RootDirectory"/>.
    /// </summary>
    public interface IStoragePath
    {
        /// <summary>
        /// The last part of the path, e.g. "oak.fae".
        /// </summary>
        string Name { get; }

        IStoragePath Combine(string name, bool isDirectory);
    }
}
