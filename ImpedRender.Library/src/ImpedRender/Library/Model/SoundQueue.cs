/*
 * Plays short WAV sounds, one sequence at a time, from a base directory that is the "sounds"
 * folder beside the entry assembly when it exists, or the assembly's own folder otherwise. Names
 * are turned into full paths (".wav" is added when there is no extension, and relative names are
 * placed under BaseDirectoryPath), and each file is loaded once into a WavPlayer cached by path,
 * ignoring case. BeginPlay cancels the running sequence and starts a new SoundSequencePlayer that
 * plays its sounds one after another on a task; Stop cancels without starting anything. The static
 * lock guards the base path, the cache and the current sequence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace ImpedRender.Library.Model
{
    public static class SoundQueue
    {
        private static readonly object syncLock = new object();
        private static string baseDirPath;
        /// <summary>
        /// Entries are never removed, so each loaded player stays cached for the life of the
        /// process.
        /// </summary>
        private static readonly Dictionary<string, WavPlayer> soundStreams = new Dictionary<string, WavPlayer>(StringComparer.OrdinalIgnoreCase);

        private static SoundSequencePlayer currentSequence;

        static SoundQueue()
        {
            string exeDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            string dirPath = Path.Combine(exeDirectory, "sounds");
            BaseDirectoryPath = (Directory.Exists(dirPath) ? dirPath : exeDirectory);
        }

        public static string BaseDirectoryPath
        {
            get
            {
                lock (syncLock)
                {
                    return baseDirPath;
                }
            }
            // The path is checked before the lock is taken and stored in full form. Cached players
            // are keyed by full path, so they stay valid when the base changes.
            set
            {
                if (string.IsNullOrEmpty(value)) { throw new ArgumentException("Empty path!"); }
                if (!Directory.Exists(value)) { throw new DirectoryNotFoundException(); }
                lock (syncLock)
                {
                    baseDirPath = Path.GetFullPath(value);
                }
            }
        }

        /// <summary>
        /// Examples: "ding" becomes the base path joined with "ding.wav", "sub/x.wav" is joined
        /// under the base, and a rooted path is returned as it is.
        /// </summary>
        private static string ToFullFilePath(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) { throw new ArgumentException("Empty file path!"); }

            if (string.IsNullOrEmpty(Path.GetExtension(filePath)))
            {
                filePath += ".wav";
            }
            if (Path.IsPathRooted(filePath))
            {
                return filePath;
            }

            return Path.Combine(BaseDirectoryPath, filePath);
        }

        private static string ToHostDirectorySeparators(string str)
        {
            if (string.IsNullOrEmpty(str)) return str;
            return str.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Called only while syncLock is held (by PreLoadSoundFiles and BeginPlay), since the
        /// dictionary is not synchronized. If loading fails, the exception propagates and nothing
        /// is cached.
        /// </summary>
        private static WavPlayer GetOrLoadSound(string filePath)
        {
            // we use the actual file path to reuse the same player instance between calls
            filePath = ToFullFilePath(filePath);

            WavPlayer player;
            if (!soundStreams.TryGetValue(filePath, out player))
            {
                player = WavPlayer.LoadFromFile(filePath);
                soundStreams.Add(filePath, player);
            }
            return player;
        }

        /// <summary>
        /// 
        /// Do this e.g. at constructor time.
        /// 
        /// </summary>
        public static void PreLoadSoundFiles()
        {
            lock (syncLock)
            {
                // The base path is stored in full form, so these file paths come out rooted and
                // match the keys that BeginPlay produces for the same files.
                foreach (string filePath in Directory.GetFiles(BaseDirectoryPath, "*.wav", SearchOption.AllDirectories))
                {
                    GetOrLoadSound(filePath);
                }
            }
        }

        public static void Stop()
        {
            lock (syncLock)
            {
                currentSequence?.CancelPlayback();
                currentSequence = null;
            }
        }

        /// <summary>
        /// The caller's array is overwritten in place with full paths. A bad name throws here,
        /// before the lock is taken, so the sound already playing is not stopped.
        /// </summary>
        public static void BeginPlay(params string[] soundFilePaths)
        {
            if (soundFilePaths == null || soundFilePaths.Length == 0) return;
            for (int i = 0; i < soundFilePaths.Length; i++)
            {
                soundFilePaths[i] = ToFullFilePath(soundFilePaths[i]);
            }

            lock (syncLock)
            {
                // Monitor locks are re-entrant, so calling Stop while holding syncLock does not
                // deadlock.
                Stop();
                currentSequence = new SoundSequencePlayer(
                    soundFilePaths.Select(path => GetOrLoadSound(ToHostDirectorySeparators(path))).ToArray()
                    );
            }
        }

        public static void BeginPlayDing() => BeginPlay("ding");
        public static void BeginPlayError() => BeginPlay("error");

        private class SoundSequencePlayer
        {
            private readonly object syncLock = new object();

            private readonly WavPlayer[] sounds;
            private readonly Task playbackTask;

            private WavPlayer currentSound;
            private bool isCancelled;

            /// <summary>
            /// An empty or null list yields an already completed task and plays nothing. Otherwise
            /// the array is cloned, so later writes by the caller do not affect playback.
            /// </summary>
            internal SoundSequencePlayer(WavPlayer[] soundsToPlay)
            {
                if (soundsToPlay == null || soundsToPlay.Length == 0)
                {
                    this.sounds = new WavPlayer[0];
                    this.playbackTask = Task.FromResult<object>(null);
                    return;
                }

                this.sounds = (WavPlayer[])soundsToPlay.Clone();
                this.playbackTask = Task.Factory.StartNew(this.PlayAll);
            }

            /// <summary>
            /// The cancel flag is checked under the lock before each sound, but Play runs outside
            /// the lock, so CancelPlayback can take the lock, stop the current sound and make the
            /// next check end the loop.
            /// </summary>
            private void PlayAll()
            {
                try
                {
                    for (int i = 0; i < sounds.Length; i++)
                    {
                        WavPlayer sound;

                        lock (syncLock)
                        {
                            if (isCancelled) break;
                            currentSound = sound = sounds[i];
                        }
                        sound.Play();
                    }
                }
                catch (Exception ex)
                {
                    // Any playback failure is reported, with the error-report window.
                    ErrorReportSource.CreateFrom(ex, showGui: true);
                }
            }

            /// <summary>
            /// Setting the flag and stopping the current sound under one lock means PlayAll cannot
            /// start another sound after this returns.
            /// </summary>
            internal void CancelPlayback()
            {
                lock (syncLock)
                {
                    isCancelled = true;
                    currentSound?.Stop();
                    currentSound = null;
                }
            }

        }
    }

    /// <summary>
    /// Wraps a SoundPlayer with an atomic playing flag, so that a Play call on an instance that is
    /// already playing returns at once instead of playing twice.
    /// </summary>
    internal class WavPlayer : IDisposable
    {
        private const int TRUE = 1, FALSE = 0;

        private readonly SoundPlayer soundPlayer;
        private int isPlaying;

        private WavPlayer(SoundPlayer player)
        {
            this.soundPlayer = player ?? throw new ArgumentNullException(nameof(player));
        }

        public static WavPlayer LoadFromFile(string wavFilePath)
        {
            var player = new WavPlayer(new SoundPlayer(wavFilePath));
            try { player.soundPlayer.Load(); }
            catch { player.Dispose(); throw; }
            return player;
        }

        public static WavPlayer LoadFromStream(Stream stream)
        {
            var player = new WavPlayer(new SoundPlayer(stream));
            try { player.soundPlayer.Load(); }
            catch { player.Dispose(); throw; }
            return player;
        }

        public void Dispose()
        {
            this.soundPlayer.Dispose();
        }

        /// <summary>
        /// The exchange sets the new state and reports the previous one in a single atomic step.
        /// </summary>
        private void SetIsPlaying(bool newValue, out bool oldValue)
        {
            int original = Interlocked.Exchange(ref isPlaying, ((newValue) ? TRUE : FALSE));
            oldValue = original == TRUE;
        }

        public bool IsPlaying
        {
            // A compare-exchange that writes back the same value serves as an atomic read of the
            // flag.
            get => (Interlocked.CompareExchange(ref isPlaying, FALSE, FALSE) == TRUE);
        }

        /// <summary>
        /// Blocks until the sound has finished; if the flag was already set, it returns without
        /// playing.
        /// </summary>
        public void Play()
        {
            SetIsPlaying(true, out bool wasPlaying);
            if (!wasPlaying)
            {
                soundPlayer.PlaySync();
                SetIsPlaying(false, out _);
            }
        }

        /// <summary>
        /// The flag is cleared first, and the player is stopped only when the flag was set, so the
        /// blocked PlaySync in Play returns and Play finishes.
        /// </summary>
        public void Stop()
        {
            SetIsPlaying(false, out bool wasPlaying);
            if (wasPlaying)
            {
                soundPlayer.Stop();
            }
        }


    }
}
