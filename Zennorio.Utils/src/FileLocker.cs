using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Zennorio.Utils
{
    /// <summary>
    /// A utility class to hold a lock on a file or folder
    /// </summary>
    public class FileLocker : IDisposable
    {
        private const FileAccess DefaultFileAccess = FileAccess.ReadWrite;
        private const FileShare DefaultFileShare = FileShare.Read;

        private readonly FileStream fileStream;
        private readonly String filePath;
        private Boolean isWrapperLive = false;
        private Boolean isDisposed = false;

        /// <summary>
        /// Exceptions that are passed to the caller unchanged instead of being wrapped.
        /// </summary>
        private static Boolean ShouldRethrowAsIs(Exception ex)
        {
            // These point to mistakes in how the code is called, not to a failure of the file
            // system, so they are not wrapped.
            return ex is ArgumentException
                || ex is ObjectDisposedException
                || ex is OperationCanceledException
                || ex is InvalidOperationException
                || ex is NotSupportedException
                || ex is EndOfStreamException;
        }

        private FileLocker(FileStream streamToLock, String fullPath)
        {
            this.fileStream = streamToLock ?? throw new ArgumentNullException(nameof(streamToLock));
            this.filePath = fullPath;
        }

        /// <summary>
        /// Exception that indicates an error when interacting with file APIs.
        /// The IOException returned by most file and stream APIs might be not useful to users, because
        /// the exception returned by OS might refer to an internal resource, e.g., a temporary file name.
        /// This class keeps the OS error and any further errors as inner exceptions.
        /// </summary>
        public class UserFacingIOException : IOException
        {
            public UserFacingIOException(Exception osError, params Exception[] otherExceptions)
                : this(message: null, osError, otherExceptions)
            {
            }

            public UserFacingIOException(string message, Exception osError, params Exception[] otherExceptions)
                : base(message ?? "Exception thrown from file API!", ToInnerException(osError, otherExceptions))
            {
            }

            private static Exception ToInnerException(Exception osError, params Exception[] otherExceptions)
            {
                // With no extra exceptions, the OS error becomes the inner exception directly
                // rather than going inside an AggregateException.
                if (otherExceptions == null || otherExceptions.Length == 0)
                    return osError;

                // Null extras are dropped. If everything is null there is no inner exception, and
                // if only one remains it is used as is.
                var allExceptions
                    = new Exception[] {osError} // first, so error that is primary gets put first into AggregateException
                        .Concat(otherExceptions)
                        .Where(ex => ex != null)
                        .ToArray();
                if (allExceptions.Length == 1)
                    return allExceptions[0];
                else if (allExceptions.Length > 1)
                    return new AggregateException(allExceptions);
                else
                    return null;
            }

            /// <summary>
            /// OS' exception, e.g., the one with an error message  and HR
            /// </summary>
            public Exception OSError
            {
                get
                {
                    var innerAggregate = InnerException as AggregateException;
                    if (innerAggregate != null)
                        return innerAggregate.InnerExceptions.FirstOrDefault() ?? innerAggregate;
                    else
                        return InnerException;
                }
            }

            /// <summary>
            /// The interesting text from the exception thrown by an OS, i.e., the human readable message
            /// </summary>
            public String OsErrorMessage => this.OSError?.Message ?? this.Message;
        }

        /// <summary>
        /// A stream that wraps the locked file stream, optionally as read-only,
        /// and notifies the parent locker when it's disposed.
        /// </summary>
        private class EchoStream : Stream
        {
            private readonly Stream stream;

            private FileLocker parent;
            /// <summary>
            /// The parent reference doubles as the disposed flag: it is set to null exactly once,
            /// in Dispose. CompareExchange with null on both sides reads it atomically without
            /// changing it.
            /// </summary>
            private Boolean IsDisposed
                => Interlocked.CompareExchange(ref parent, null, null) == null;

            internal EchoStream(Stream streamToWrap, Boolean isReadOnly, FileLocker parentLocker)
            {
                this.stream = streamToWrap ?? throw new ArgumentNullException(nameof(stream));
                this.IsReadOnly = isReadOnly;
                this.parent = parentLocker ?? throw new ArgumentNullException(nameof(parent));
            }

            protected override void Dispose(Boolean disposing)
            {
                // The base Dispose is Stream's, which does not close the wrapped stream; the
                // FileLocker keeps owning the file stream.
                base.Dispose(disposing);
                // Exchange makes sure the parent hears about this wrapper only once, even if
                // Dispose runs again or on several threads.
                var localParent = Interlocked.Exchange(ref parent, null);
                localParent?.OnWrapperDisposed(this);
            }

            private void ThrowIfDisposed()
            {
                if (IsDisposed)
                    throw new ObjectDisposedException(null);
            }

            internal Boolean IsReadOnly { get; }

            private void ThrowIfReadOnly()
            {
                if (IsReadOnly)
                    throw new InvalidOperationException("Write operations invalid for read-only stream!");
            }

            //
            // Forwarding members
            //
            public override Boolean CanRead
            {
                get
                {
                    ThrowIfDisposed();
                    return stream.CanRead;
                }
            }
            public override Boolean CanWrite
            {
                get
                {
                    ThrowIfDisposed();
                    return stream.CanWrite && !IsReadOnly;
                }
            }
            public override Boolean CanSeek
            {
                get
                {
                    ThrowIfDisposed();
                    return stream.CanSeek;
                }
            }
            /// <summary>
            /// Timeouts are never reported, so the ReadTimeout and WriteTimeout members stay as
            /// Stream's defaults.
            /// </summary>
            public override Boolean CanTimeout => false;
            public override Int64 Length
            {
                get
                {
                    ThrowIfDisposed();
                    try
                    {
                        return stream.Length;
                    }
                    catch (Exception ex)
                    {
                        if (ShouldRethrowAsIs(ex))
                            throw;
                        throw new UserFacingIOException(ex);
                    }
                }
            }

            public override Int64 Position
            {
                get
                {
                    ThrowIfDisposed();
                    try
                    {
                        return stream.Position;
                    }
                    catch (Exception ex)
                    {
                        if (ShouldRethrowAsIs(ex))
                            throw;
                        throw new UserFacingIOException(ex);
                    }
                }
                set
                {
                    ThrowIfDisposed();
                    try
                    {
                        stream.Position = value;
                    }
                    catch (Exception ex)
                    {
                        if (ShouldRethrowAsIs(ex))
                            throw;
                        throw new UserFacingIOException(ex);
                    }
                }
            }

            public override Int64 Seek(Int64 offset, SeekOrigin origin)
            {
                ThrowIfDisposed();
                try
                {
                    return stream.Seek(offset, origin);
                }
                catch (Exception ex)
                {
                    if (ShouldRethrowAsIs(ex))
                        throw;
                    throw new UserFacingIOException(ex);
                }
            }

            public override void SetLength(Int64 value)
            {
                ThrowIfDisposed();
                ThrowIfReadOnly();
                try
                {
                    stream.SetLength(value);
                }
                catch (Exception ex)
                {
                    if (ShouldRethrowAsIs(ex))
                        throw;
                    throw new UserFacingIOException(ex);
                }
            }

            public override int ReadByte()
            {
                ThrowIfDisposed();
                try
                {
                    return stream.ReadByte();
                }
                catch (Exception ex)
                {
                    if (ShouldRethrowAsIs(ex))
                        throw;
                    throw new UserFacingIOException(ex);
                }
            }

            public override int Read(Byte[] buffer, int offset, int count)
            {
                ThrowIfDisposed();
                try
                {
                    return stream.Read(buffer, offset, count);
                }
                catch (Exception ex)
                {
                    if (ShouldRethrowAsIs(ex))
                        throw;
                    throw new UserFacingIOException(ex);
                }
            }

            public override Task<int> ReadAsync(Byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                // Only errors thrown before the task starts are wrapped here; a failure inside the
                // returned task reaches the caller as the raw exception.
                ThrowIfDisposed();
                try
                {
                    return stream.ReadAsync(buffer, offset, count, cancellationToken);
                }
                catch (Exception ex)
                {
                    if (ShouldRethrowAsIs(ex))
                        throw;
                    throw new UserFacingIOException(ex);
                }
            }

            public override void WriteByte(byte value)
            {
                ThrowIfDisposed();
                ThrowIfReadOnly();
                try
                {
                    stream.WriteByte(value);
                }
                catch (Exception ex)
                {
                    if (ShouldRethrowAsIs(ex))
                        throw;
                    throw new UserFacingIOException(ex);
                }
            }

            public override void Write(Byte[] buffer, int offset, int count)
            {
                ThrowIfDisposed();
                ThrowIfReadOnly();
                try
                {
                    stream.Write(buffer, offset, count);
                }
                catch (Exception ex)
                {
                    if (ShouldRethrowAsIs(ex))
                        throw;
                    throw new UserFacingIOException(ex);
                }
            }

            public override Task WriteAsync(Byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                ThrowIfDisposed();
                ThrowIfReadOnly();
                try
                {
                    return stream.WriteAsync(buffer, offset, count, cancellationToken);
                }
                catch (Exception ex)
                {
                    if (ShouldRethrowAsIs(ex))
                        throw;
                    throw new UserFacingIOException(ex);
                }
            }

            /// <summary>
            /// Flush counts as a write here, so calling Flush on a read-only wrapper throws instead
            /// of doing nothing.
            /// </summary>
            public override void Flush()
            {
                ThrowIfDisposed();
                ThrowIfReadOnly();
                try
                {
                    stream.Flush();
                }
                catch (Exception ex)
                {
                    if (ShouldRethrowAsIs(ex))
                        throw;
                    throw new UserFacingIOException(ex);
                }
            }

            public override Task FlushAsync(CancellationToken cancellationToken)
            {
                ThrowIfDisposed();
                ThrowIfReadOnly();
                try
                {
                    return stream.FlushAsync(cancellationToken);
                }
                catch (Exception ex)
                {
                    if (ShouldRethrowAsIs(ex))
                        throw;
                    throw new UserFacingIOException(ex);
                }
            }

            /// <summary>
            /// Bytes are read straight from the file stream, starting at its current position.
            /// </summary>
            public override Task CopyToAsync(Stream destination, int bufferSize, CancellationToken cancellationToken)
            {
                ThrowIfDisposed();
                try
                {
                    return stream.CopyToAsync(destination, bufferSize, cancellationToken);
                }
                catch (Exception ex)
                {
                    if (ShouldRethrowAsIs(ex))
                        throw;
                    throw new UserFacingIOException(ex);
                }
            }
        }

        /// <summary>
        /// Static factory method to create a FileLocker instance, and ownership over it, to the caller.
        /// This guarantees OS-level protection from write operations on gived file path, no matter
        /// which file share was requested.
        /// The original OS filestream is held for the duration of the FileLocker life.
        /// Throws exceptions if argument path or mode are wrong, or failed to obtain the lock.
        /// </summary>
        /// <param name="filePath">Path to file to hold a lock over</param>
        /// <param name="mode">Mode to use when opening passed path; same as method argument of the same name.</param>
        /// <returns>FileLocker instance</returns>
        public static FileLocker Lock(String filePath, FileMode mode)
        {
            FileStream fs;
            String fullPath;

            try
            {
                // Relative paths are resolved against the current directory now, so FullPath stays
                // the same even if the current directory changes later.
                if (!Path.IsPathRooted(filePath))
                {
                    filePath = Path.GetFullPath(filePath);
                }

                fullPath = ZennorioUtils.ToLongPath(filePath);

                switch (mode)
                {
                    case FileMode.Open:  // Open existing file
                    case FileMode.Truncate: // Open existing file and truncate it. 
                        // The read-only attribute is cleared first, because a ReadWrite open of a
                        // read-only file fails. A missing file is left for the FileStream
                        // constructor to report.
                        if (File.Exists(fullPath))
                            RemoveReadOnlyAttribute(fullPath);
                        break;

                    // CreateNew needs no attribute check, because it fails if the file already
                    // exists.
                    case FileMode.CreateNew: // Make sure the parent folder exists
                        EnsureDirectoryExists(fullPath);
                        break;

                    case FileMode.Create:   // Might be an existing file
                    case FileMode.OpenOrCreate:
                    case FileMode.Append:
                        if (File.Exists(fullPath))
                            RemoveReadOnlyAttribute(fullPath);
                        else
                            EnsureDirectoryExists(fullPath);
                        break;

                    // Every FileMode value is handled above, so this only catches values cast from
                    // out-of-range integers.
                    default:
                        throw new ArgumentException($"Unknown file mode: {mode}!");
                }

                // FileShare.Read lets others read while the lock is held but refuses any other
                // writer, whatever share they ask for. WriteThrough sends writes through the
                // system cache to the device. FileStream takes Append only with write-only access,
                // so Append opens or creates the file for reading and writing and starts at its end.
                fs = new FileStream(fullPath, mode == FileMode.Append ? FileMode.OpenOrCreate : mode, DefaultFileAccess, DefaultFileShare, bufferSize: 4096, options: FileOptions.WriteThrough);
                if (mode == FileMode.Append)
                    fs.Seek(0, SeekOrigin.End);
            }
            catch (Exception exc)
            {
                if (ShouldRethrowAsIs(exc))
                    throw;
                throw new UserFacingIOException(exc);
            }

            // Do a read test, to make sure there are no degenerated cases from which FileStream constructor
            // doesn't throw even though the mode and other arguments are correct.
            try
            {
                // This runs outside the first try block, so a failed read test is always wrapped
                // together with any error from closing the stream, and is never rethrown
                // unchanged.
                PerformReadTest(fs);
            }
            catch (Exception readTestException)
            {
                Exception disposeException = null;
                try
                {
                    // The stream is closed before throwing so a failed lock attempt does not keep
                    // the file held; an error from closing goes in as a second inner exception.
                    fs.Dispose();
                }
                catch (Exception ex)
                {
                    disposeException = ex;
                }

                throw new UserFacingIOException(
                    "Read test failed for successfully locked file!", readTestException, disposeException);
            }

            return new FileLocker(fs, fullPath);
        }

        /// <summary>
        /// Create the parent directory of the given path, if it doesn't exist yet
        /// </summary>
        private static void EnsureDirectoryExists(String filePath)
        {
            String fullPath = Path.GetFullPath(filePath);
            String dirPath = Path.GetDirectoryName(fullPath);
            Directory.CreateDirectory(dirPath);
        }

        /// <summary>
        /// If the file has ReadOnly attribute, then remove it
        /// </summary>
        private static void RemoveReadOnlyAttribute(String filePath)
        {
            FileAttributes fa = File.GetAttributes(filePath);
            if ((fa & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                File.SetAttributes(filePath, fa & (~FileAttributes.ReadOnly));
            }
        }

        /// <summary>
        /// Try to read at least a byte, at the position set at the beginning,
        /// and reset the position before the method returns.
        /// </summary>
        /// <param name="stream"></param>
        private static void PerformReadTest(FileStream stream)
        {
            var len = stream.Length;
            // An empty file has nothing to read, so the test passes without touching the position.
            if (len == 0)
            {
                return;
            }

            var posBefore = stream.Position;
            if (posBefore >= len)
            {
                // Steps back onto the last byte so the test read has something to return. Example:
                // length 10 and position 12 gives position 9, then the read yields byte 9 and the
                // old position 12 is restored afterwards.
                stream.Position = Math.Min(posBefore - 1, len - 1);
            }

            // ReadByte returns -1 only at end of stream; with a non-zero length and a position
            // below the length, that means the open stream cannot actually read the file.
            if (stream.ReadByte() == -1)
            {
                throw new IOException($"Reading 1 byte after opening file results in" +
                    $" EOF, even though file length is {len}!");
            }

            // Restores the caller's position even when it was moved back above, so a lock opened
            // in Append mode still starts at the end.
            stream.Position = posBefore;
        }

        /// <summary>
        /// Lock the file and return the locker instance. Does *not* throw exceptions.
        /// </summary>
        public static FileLocker TryLock(String filePath, FileMode mode)
        {
            try
            {
                return FileLocker.Lock(filePath, mode);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Lock a temporary file on the machine.
        /// The caller is responsible to dispose the returned object.
        /// </summary>
        public static FileLocker LockTemporaryFile()
        {
            var tempFolder = Path.GetTempPath();
            // A random GUID name, together with CreateNew, means an existing file is never reused.
            var tempFileName = Guid.NewGuid().ToString("N") + ".tmp";
            var tempFilePath = Path.Combine(tempFolder, tempFileName);
            return Lock(tempFilePath, FileMode.CreateNew);
        }

        /// <summary>
        /// The arguments used when opening a locked file for reading
        /// </summary>
        private static class OpeningLockedFileForReading
        {
            /// <summary>
            /// Read access with ReadWrite sharing is needed to open a file that a FileLocker
            /// already holds for writing; asking for less sharing would conflict with that writer.
            /// </summary>
            internal static readonly FileMode FileMode = FileMode.Open;
            internal static readonly FileAccess FileAccess = FileAccess.Read;
            internal static readonly FileShare FileShare = FileShare.ReadWrite;
        }

        /// <summary>
        /// Open a file, which may be held by a FileLocker, for reading only.
        /// Caller is responsible for disposing the returned stream.
        /// </summary>
        /// <param name="filePath">Path to the file to open</param>
        /// <returns>A read-only file stream</returns>
        public static FileStream OpenLockedFileForReading(String filePath)
        {
            try
            {
                // Open in read-only mode, sharing read and write with the holder of the lock.
                return new FileStream(
                    filePath,
                    OpeningLockedFileForReading.FileMode,
                    OpeningLockedFileForReading.FileAccess,
                    OpeningLockedFileForReading.FileShare);
            }
            catch (Exception exc)
            {
                if (ShouldRethrowAsIs(exc))
                    throw;
                throw new UserFacingIOException(exc);
            }
        }

        public void Dispose()
        {
            // Closing is idempotent. If the stream's Dispose throws, the flag stays false, so a
            // later call tries again.
            if (isDisposed)
                return;

            try
            {
                fileStream.Dispose();
            }
            catch (Exception ex)
            {
                if (ShouldRethrowAsIs(ex))
                    throw;
                throw new UserFacingIOException(ex);
            }

            isDisposed = true;
        }

        /// <summary>
        /// With throwException false, an error from closing is swallowed and the locker may still
        /// count as not disposed.
        /// </summary>
        public void Dispose(Boolean throwException)
        {
            try
            {
                Dispose();
            }
            catch
            {
                if (throwException)
                    throw;
            }
        }

        /// <summary>
        /// Throw if this locker is disposed.
        /// </summary>
        private void ThrowIfDisposed()
        {
            if (isDisposed)
                throw new ObjectDisposedException(null);
        }

        private EchoStream CreateWrapper(Boolean readOnly)
        {
            // Every wrapper shares one file stream and its position, so only one wrapper may exist
            // at a time. The flag is cleared when the live wrapper is disposed.
            if (isWrapperLive)
                throw new InvalidOperationException(
                    "The underlying stream is already open in a wrapper! Dispose that wrapper first, before creating a new one!");

            var wrapper = new EchoStream(fileStream, readOnly, this);
            isWrapperLive = true;
            return wrapper;
        }

        /// <summary>
        /// When a wrapper is disposed, this method flushes written content to disk
        /// and allows a new wrapper to be created.
        /// </summary>
        /// <param name="wrapper"></param>
        private void OnWrapperDisposed(EchoStream wrapper)
        {
            // After the locker is disposed the file stream is closed, so it is neither flushed nor
            // used again.
            if (isDisposed)
                return;

            if (!wrapper.IsReadOnly)
            {
                // flushToDisk forces the written data out of the system cache before the next
                // wrapper, or another reader, sees the file.
                fileStream.Flush(flushToDisk: true);
            }

            isWrapperLive = false;
        }

        /// <summary>
        /// Return full file path.
        /// Throw if the locker is disposed.
        /// </summary>
        public String FullPath
        {
            get
            {
                ThrowIfDisposed();
                return filePath;
            }
        }

        /// <summary>
        /// Gives a Stream view of the held file as if it had just been opened. Current leaves the
        /// position wherever the previous wrapper left it. The caller must dispose the result
        /// before asking for another.
        /// </summary>
        public Stream SimulateOpen(Boolean readOnly, SeekOrigin startPos = SeekOrigin.Begin)
        {
            ThrowIfDisposed();

            var wrapper = this.CreateWrapper(readOnly);

            switch (startPos)
            {
                case SeekOrigin.Begin:
                    wrapper.Position = 0;
                    // C# does not allow falling through to the next case, so goto Current is used
                    // to reach the shared return.
                    goto case SeekOrigin.Current;
                case SeekOrigin.End:
                    wrapper.Position = wrapper.Length;
                    goto case SeekOrigin.Current;
                case SeekOrigin.Current:
                    return wrapper;
                default:
                    throw new ArgumentException($"Unknown start position! ({startPos})");
            }
        }

        public Stream SimulateCreate()
        {
            // Truncating after the position is set to zero gives the same result as opening with
            // FileMode.Create, but the lock on the file is never released.
            var wrapper = this.SimulateOpen(readOnly: false, startPos: SeekOrigin.Begin);
            wrapper.SetLength(0);
            return wrapper;
        }

        /// <summary>
        /// Checks writability by writing one byte at the end and then cutting it off again. The
        /// file keeps its length, but the write and the shortening do reach the disk.
        /// </summary>
        public Boolean IsFileWritable(out Exception exception)
        {
            exception = null;

            try
            {
                using (Stream tempStream = this.SimulateOpen(readOnly: false, startPos: SeekOrigin.End))
                {
                    tempStream.WriteByte(0);
                    tempStream.SetLength(tempStream.Length - 1);
                }
            }
            catch (Exception ex)
            {
                exception = ex;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Deletion must come after Dispose, because the held stream refuses delete access to
        /// others. With throwExceptions false, every failure is swallowed.
        /// </summary>
        public void DeleteAndDispose(Boolean throwExceptions)
        {
            String fullPath;
            try
            {
                // This is read first because FullPath throws once the locker is disposed.
                fullPath = this.FullPath;
            }
            catch (Exception exc)
            {
                if (!throwExceptions)
                    return;
                if (ShouldRethrowAsIs(exc))
                    throw;
                throw new UserFacingIOException(exc);
            }

            try
            {
                this.Dispose();
            }
            catch (Exception exc)
            {
                // Even when closing fails, a delete is still attempted; any error from it is
                // dropped so the close error is the one reported.
                try { File.Delete(fullPath); } catch { }

                if (!throwExceptions)
                    return;
                if (ShouldRethrowAsIs(exc))
                    throw;
                throw new UserFacingIOException(exc);
            }

            try
            {
                File.Delete(fullPath);
            }
            catch (Exception exc)
            {
                if (!throwExceptions)
                    return;
                if (ShouldRethrowAsIs(exc))
                    throw;
                throw new UserFacingIOException(exc);
            }
        }

        /// <summary>
        /// The destination is truncated before copying. Both lockers must have no live wrapper at
        /// that moment, or the copy throws InvalidOperationException.
        /// </summary>
        public void CopyTo(FileLocker dstFile)
        {
            if (dstFile == null)
                throw new ArgumentNullException(nameof(dstFile));

            // The copy starts at byte 0 of this file, because SimulateOpen defaults to
            // SeekOrigin.Begin.
            using (Stream src = this.SimulateOpen(true))
            using (Stream dst = dstFile.SimulateCreate())
                src.CopyTo(dst);
        }

        public override String ToString()
        {
            return this.FullPath;
        }

        /// <summary>
        /// Opens a wrapper only to read the length, so it throws if another wrapper from this
        /// locker is still live.
        /// </summary>
        public Boolean IsEmpty()
        {
            using (var stream = this.SimulateOpen(readOnly: true, startPos: SeekOrigin.Begin))
                return stream.Length == 0;
        }

        /// <summary>
        /// Two null or empty paths count as the same, and one empty path never matches a real one.
        /// The comparison ignores case and does not resolve links or long-path prefixes.
        /// </summary>
        public static Boolean IsSamePath(String path1, String path2)
        {
            if (String.IsNullOrEmpty(path1))
                return String.IsNullOrEmpty(path2);
            if (String.IsNullOrEmpty(path2))
                return false;

            var norm1 = Path.GetFullPath(path1);
            var norm2 = Path.GetFullPath(path2);
            // A path that ToLongPath has changed may not compare equal to the plain form of the
            // same file.
            return String.Equals(norm1, norm2, StringComparison.OrdinalIgnoreCase);
        }

        public Boolean PathEquals(String path)
        {
            return IsSamePath(this.FullPath, path);
        }

        public Boolean PathEquals(FileLocker lockedFile)
        {
            return IsSamePath(this.FullPath, lockedFile?.FullPath);
        }
    }
}
