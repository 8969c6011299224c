// Placeholder for the storage types of Zennorio.Core (008_ZennorioCore, not yet joined): only what ApiSession
// and the placeholder ErrorReportProject call. Delete this folder when
// 007 references 008.
using System;
using System.Collections.Generic;
using System.IO;

namespace Zennorio.Core
{
	public interface IStoragePath
	{
		IStoragePath Combine(string name, bool isDirectory);
	}

	public interface IPlatformStorage
	{
		IStoragePath RootDirectory { get; }

		bool Exists(IStoragePath path);

		Stream OpenRead(IStoragePath path);

		void WriteAllBytes(IStoragePath path, byte[] content);
	}

	/// <summary>
	/// A storage whose files are held in memory.
	/// </summary>
	public class MemoryStorage : IPlatformStorage, IDisposable
	{
		private sealed class MemoryPath : IStoragePath
		{
			public readonly string FullPath;

			public MemoryPath(string fullPath)
			{
				this.FullPath = fullPath;
			}

			public IStoragePath Combine(string name, bool isDirectory)
				=> new MemoryPath(this.FullPath + "/" + name);
		}

		private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();

		public IStoragePath RootDirectory { get; } = new MemoryPath("");

		public bool Exists(IStoragePath path)
			=> this.files.ContainsKey(((MemoryPath)path).FullPath);

		public Stream OpenRead(IStoragePath path)
			=> new MemoryStream(this.files[((MemoryPath)path).FullPath], false);

		public void WriteAllBytes(IStoragePath path, byte[] content)
			=> this.files[((MemoryPath)path).FullPath] = content;

		public void Dispose()
			=> this.files.Clear();
	}
}
