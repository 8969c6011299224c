/*
 * Owns one project archive kept in a temporary directory, and the single LayerViewModel that edits
 * it. It offers load, save, save-to-another-path, copy and legacy import. Loading and import set
 * IsLoading for their duration, resetting it even on failure. Operations that can change the saved
 * state call UpdateProjectChangedStatus, so the window title is recomputed from ProjectFileExists
 * and the file path. Dispose drops the layer before disposing the archive.
 */
using Zennorio.Core;
using Zennorio.FLog;
using static ImpedRender.Library.FileFormats.DatReader;
using ImpedRender.Library.Model;
using System;
using System.IO;
using System.Windows.Input;

namespace ImpedRender.Library.ViewModel
{
    public class ProjectViewModel : PropertyChangedBase, IDisposable
    {
        private readonly SettingsViewModel settingsVM;

        private readonly string outputDirectoryPath;
        private readonly string executableDirectoryPath;
        private readonly IPlatformStorage temporaryStorage;

        private readonly Action updateRenderer;

        private readonly ProjectArchive project;
        private LayerViewModel layer;

        private readonly PrivoToReadingLogsComponent _readingLogs;

        private bool isLoading;

        /// <summary>
        /// Every path, the settings and updateRenderer must be non-null. The layer component is
        /// registered with the archive before the reading logs component.
        /// </summary>
        public ProjectViewModel(IUIThreadHandler uiHandler, SettingsViewModel settings, ColorSchemeViewModel initialColorSchemeVM, string temporaryDirPath, string outputDirPath, string executableDirPath, Action updateRenderer, ICommand showOptionsWindowCommand)
            : base(uiHandler)
        {
            this.settingsVM = settings ?? throw new ArgumentNullException("settings");
            this.outputDirectoryPath = outputDirPath ?? throw new ArgumentNullException("outputDirPath");
            this.executableDirectoryPath = executableDirPath ?? throw new ArgumentNullException("executableDirPath");
            this.updateRenderer = updateRenderer ?? throw new ArgumentNullException("updateRenderer");

            this.temporaryStorage = new DotNetStorage(temporaryDirPath ?? throw new ArgumentNullException("temporaryDirPath"));
            // Clears the temporary directory recursively, so entries left there earlier are gone
            // before the archive uses it.
            foreach (var entryPath in this.temporaryStorage.GetEntries(this.temporaryStorage.RootDirectory, true))
            {
                this.temporaryStorage.Delete(entryPath, recursive: true);
            }
            this.project = new ProjectArchive(SharpZipLibFactory.Default, this.temporaryStorage, this.temporaryStorage.RootDirectory);

            this.CurrentLayer = new LayerViewModel(this, settingsVM, PrivoToLayerComponent.CreateAndRegister(project), initialColorSchemeVM, this.uiHandler, outputDirectoryPath, executableDirectoryPath, this.updateRenderer, showOptionsWindowCommand);
            // Restores the last sensor count through the layer's setter, which saves settings only
            // if the value differs from the layer's current count.
            this.CurrentLayer.SensorCount = settingsVM.LastSensorCount;

            _readingLogs = PrivoToReadingLogsComponent.CreateAndRegister(project);
        }

        /// <summary>
        /// The old layer is disposed after the change notification, so bindings switch before it is
        /// torn down. Setting null, as Dispose does, disposes the current layer.
        /// </summary>
        public LayerViewModel CurrentLayer
        {
            get
            {
                return this.layer;
            }
            private set
            {
                if (this.layer != value)
                {
                    var oldLayer = this.layer;
                    this.layer = value;
                    this.RaisePropertyChanged("CurrentLayer");
                    oldLayer?.Dispose();
                }
            }
        }

        public PrivoToReadingLogsComponent ReadingLogs { get => _readingLogs; }

        public void Dispose()
        {
            this.CurrentLayer = null;

            this.project?.Dispose();
        }

        public bool IsLoading
        {
            get
            {
                return this.isLoading;
            }
            private set
            {
                if (this.isLoading != value)
                {
                    this.isLoading = value;
                    this.RaisePropertyChanged("IsLoading");
                }
            }
        }

        /// <summary>
        /// True only when a storage and a path are set and that path exists in the storage.
        /// </summary>
        public bool ProjectFileExists => this.project.File.Storage != null && this.project.File.Path != null && this.project.File.Storage.Exists(this.project.File.Path);

        public bool HasProjectChanged => this.project.Components.HaveChanged;

        /// <summary>
        /// Only WindowTitleFileName is raised; no notification is raised for HasProjectChanged.
        /// </summary>
        public void UpdateProjectChangedStatus()
        {
            this.RaisePropertyChanged("WindowTitleFileName");
        }

        public void MarkProjectAsUnchanged()
        {
            this.project.Components.MarkAllAsUnchanged();
            this.UpdateProjectChangedStatus();
        }

        /// <summary>
        /// Example: a project path named scan.zip gives scan; with no file on disk the title is
        /// unnamed.
        /// </summary>
        public string WindowTitleFileName => this.ProjectFileExists ? Path.GetFileNameWithoutExtension(this.project.File.Path.Name) : "unnamed";

        /// <summary>
        /// Only points the archive at a location; nothing is loaded or saved here.
        /// </summary>
        public void SetProjectFile(IPlatformStorage storage, IStoragePath path)
        {
            this.project.File.Storage = storage;
            this.project.File.Path = path;
            this.UpdateProjectChangedStatus();
        }

        public bool CanSaveProject => this.project.File.CanSave;

        public void SaveProject()
        {
            this.project.File.Save();
            this.UpdateProjectChangedStatus();
        }

        public void SaveTemporaryFile()
        {
            this.project.File.SaveToTemporaryFile();
        }

        /// <summary>
        /// IsLoading is reset even when Load throws; the exception still propagates, and
        /// OnProjectLoaded runs only after a successful load.
        /// </summary>
        public void LoadProject()
        {
            try
            {
                this.IsLoading = true;
                this.project.File.Load();
                this.OnProjectLoaded();
            }
            finally
            {
                this.IsLoading = false;
            }
        }

        private void OnProjectLoaded()
        {
            // Raised although the instance is unchanged, so bindings re-read the layer's loaded
            // contents.
            this.RaisePropertyChanged("CurrentLayer");
            this.CurrentLayer.OnProjectLoaded();

            this.UpdateProjectChangedStatus();
        }
        #region Import legacy data

        /// <summary>
        /// Geometry is optional. The temporary file is saved when measurement files were prepared
        /// or geometry was given. For example, null geometry and a missing directory save nothing,
        /// while geometry with a null colorScheme throws from the layer and IsLoading is still
        /// reset.
        /// </summary>
        public void LoadLegacyData(string measurementDirectoryPath, Data legacyGeometryData, ColorScheme colorScheme)
        {
            try
            {
                this.IsLoading = true;

                if (legacyGeometryData != null)
                {
                    this.CurrentLayer.PrepareRenderDataFromLegacyData(legacyGeometryData, colorScheme);
                }
                if (this.CurrentLayer.TryPrepareMeasurementDataFromLegacyFiles(measurementDirectoryPath) || legacyGeometryData != null)
                {
                    this.project.File.SaveToTemporaryFile();
                }
            }
            finally
            {
                this.IsLoading = false;
            }
        }
        #endregion

        /// <summary>
        /// Saves to filePath without adopting it as the project file. For example, dir/p.ext gives
        /// a storage rooted at dir and a path p.ext. The earlier storage and path are put back in
        /// every case, and a project that had changed is marked changed again. Failures are logged,
        /// and false is returned.
        /// </summary>
        public bool TrySaveToWhilePreservingHasChanged(string filePath)
        {
            var oldStorage = this.project.File.Storage;
            var oldPath = this.project.File.Path;
            var hasChanged = this.HasProjectChanged;
            try
            {
                var storage = new DotNetStorage(Path.GetDirectoryName(filePath));
                this.project.File.Storage = storage;
                this.project.File.Path = storage.RootDirectory.Combine(Path.GetFileName(filePath), false);
                this.project.File.Save();
                return true;
            }
            catch (Exception ex)
            {
                FLog.Error("Failed to save project!", ex);
                return false;
            }
            finally
            {
                // Errors during restoration are logged only, so they do not replace the return
                // value from the try block.
                try
                {
                    this.project.File.Storage = oldStorage;
                    this.project.File.Path = oldPath;
                    if (hasChanged)
                    {
                        this.CurrentLayer.MarkAsChanged();
                    }
                    this.UpdateProjectChangedStatus();
                }
                catch(Exception ex)
                {
                    FLog.Error("Failed to finish saving project!", ex);
                }
            }
        }

        /// <summary>
        /// Returns false when there is no existing project file. Any existing file at filePath is
        /// overwritten, because FileMode.Create is used. Errors are logged and turned into false.
        /// </summary>
        public bool TryCopyCurrentProjectFileTo(string filePath)
        {
            try
            {
                if (this.ProjectFileExists == false)
                {
                    return false;
                }

                using (var targetStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                using (var source = this.project.File.Storage.OpenRead(this.project.File.Path))
                {
                    source.CopyTo(targetStream);
                }
                return true;
            }
            catch(Exception ex)
            {
                FLog.Error("Failed to copy project file!", ex);
                return false;
            }
        }
    }
}
