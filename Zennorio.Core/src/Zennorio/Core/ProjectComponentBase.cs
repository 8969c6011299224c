using System;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Zennorio.Core
{
    /// <summary>
    /// One part of a <see cref="ProjectArchive"/>: it keeps its state in a JSON object with a format version, and
    /// its bulk data in <see cref="DataFiles"/>.
    /// </summary>
    public abstract class ProjectComponentBase
    {
        // Changed while the two counts differ; a save records the count it saved, so a change made during the save
        // still counts.
        private int changeCount;
        private int savedChangeCount;

        protected ProjectComponentBase(string componentType, string componentName)
        {
            this.ComponentTypeName = componentType ?? throw new ArgumentNullException(nameof(componentType));
            this.ComponentName = componentName ?? throw new ArgumentNullException(nameof(componentName));
            this.DataFiles = new ProjectDataFiles();
        }

        internal string ComponentTypeName { get; }

        internal string ComponentName { get; }

        /// <summary>
        /// A required component is always saved, and the project can only be saved if it <see cref="CanSave"/>; an
        /// optional one that cannot save is left out of the file.
        /// </summary>
        protected internal virtual bool IsRequiredComponent => true;

        public abstract bool CanSave { get; }

        /// <summary>
        /// The files of this component; prepared changes take effect at the next save.
        /// </summary>
        protected internal ProjectDataFiles DataFiles { get; }

        protected internal abstract void OnReset();

        /// <exception cref="FormatException">The version or the data is not known.</exception>
        protected internal abstract void OnLoading(int componentFormatVersionFound, JObject json);

        protected internal abstract void OnSaving(out int componentFormatVersion, out JObject json);

        protected internal abstract void OnSaved();

        protected void MarkAsChanged()
        {
            Interlocked.Increment(ref this.changeCount);
        }

        internal int ChangeCount => Volatile.Read(ref this.changeCount);

        internal bool HasChanged => this.ChangeCount != Volatile.Read(ref this.savedChangeCount);

        internal void MarkAsUnchanged(int changeCountSaved)
        {
            Volatile.Write(ref this.savedChangeCount, changeCountSaved);
        }
    }
}
