/*
 * Schedules repeated PrivoTo runs and backs the scheduler window's bindings. The user picks an
 * existing .fae input, an output path and an interval in whole minutes. Each setter validates its
 * value and records failures in a shared error set that gates the start command. Starting the
 * interval timer runs PrivoTo at once and then every interval on a background thread; each run
 * kills the previous process and writes to a timestamped form of the output name. A one-second UI
 * timer refreshes the countdown, and one lock guards the paths, the interval text, the error set
 * and the process handle.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace PrivoTo.Scheduler {
	public class MainViewModel : INotifyPropertyChanged {
		public MainViewModel(Window window) {
			this.mainWindow = window ?? throw new ArgumentNullException(nameof(window));
			this.uiDispatcher = this.mainWindow.Dispatcher;
			// Background priority on the window's dispatcher, so countdown refreshes run on the UI
			// thread behind input and rendering.
			this.guiUpdateTimer = new DispatcherTimer(DispatcherPriority.Background, this.uiDispatcher);
			this.guiUpdateTimer.Interval = TimeSpan.FromSeconds(1.0);
			this.guiUpdateTimer.Tick += (s, e) => this.OnGuiTimerTick();
			// Its Tick fires on the timer's own loop thread, not on the UI thread. The one-minute
			// interval set here is replaced from IntervalString on each start.
			this.intervalTimer = new Timer();
			this.intervalTimer.Interval = TimeSpan.FromMinutes(1.0);
			this.intervalTimer.Tick += this.OnIntervalTimerTick;
			// Both paths start unset, so they count as errors until they are chosen.
			this.errors = new HashSet<string>(new[] { nameof(this.InputFilePath), nameof(this.OutputFilePath) }, StringComparer.Ordinal);
			// Browsing is disabled while the timer runs, and start also needs an empty error set.
			// These predicates are re-queried only when RaiseCanExecuteChanged is called.
			this.InputBrowseCommand = new DelegateCommand(this.OnInputBrowseClicked, () => !this.IsTimerRunning);
			this.OutputBrowseCommand = new DelegateCommand(this.OnOutputBrowseClicked, () => !this.IsTimerRunning);
			this.StartCommand = new DelegateCommand(this.OnTimerStartClicked, () => !this.IsTimerRunning && !this.HasErrors);
			this.StopCommand = new DelegateCommand(this.OnTimerStopClicked, () => this.IsTimerRunning);
		}
		/// <summary>
		/// Runs on the thread pool once per tick. For example, an output path ending in run.fae
		/// yields run, then a space, then the local time in the yyyy-MM-dd HH_mm pattern, then
		/// .fae, so all runs within one minute share a name.
		/// </summary>
		private void RunPrivoTo() {
			try {
				// An instance still running from the previous tick is killed before a new one
				// starts, so only one process handle is ever tracked.
				this.CleanUpProcess();
				var directory = Path.GetDirectoryName(this.OutputFilePath);
				if (!Directory.Exists(directory)) {
					Directory.CreateDirectory(directory);
				}
				var outputFilePath = Path.Combine(Path.GetDirectoryName(this.OutputFilePath), Path.GetFileNameWithoutExtension(this.OutputFilePath));
				outputFilePath += " " + DateTime.Now.ToString("yyyy-MM-dd HH_mm", CultureInfo.CurrentCulture) + Path.GetExtension(this.OutputFilePath);
				// PrivoTo.exe is looked up beside this assembly. If it is missing, the message and
				// the window close are posted to the UI thread, because this method runs on a pool
				// thread.
				var privoToExecutablePath = Path.Combine(Path.GetDirectoryName(typeof(MainViewModel).Assembly.Location), "PrivoTo.exe");
				if (!File.Exists(privoToExecutablePath)) {
					this.uiDispatcher.BeginInvoke(new Action(() => {
						MessageBox.Show(this.mainWindow, "PrivoTo.exe could not be found! Please make sure to place this executable next to it, into the same folder.", "PrivoTo not found!", MessageBoxButton.OK, MessageBoxImage.Hand);
						this.mainWindow.Close();
					}));
					return;
				}

				var startInfo = new ProcessStartInfo();
				startInfo.FileName = privoToExecutablePath;
				// Both paths are wrapped in double quotes so that spaces in them stay within one
				// argument.
				startInfo.Arguments = "\"" + this.InputFilePath + "\" --output \"" + outputFilePath + "\" --command ReadSaveExit";
				startInfo.UseShellExecute = false;

				// The handle is stored under the lock, so CleanUpProcess, which also runs from the
				// UI thread on stop and exit, sees either the old handle or the new one.
				lock (this.syncLock) {
					this.previousProcess = Process.Start(startInfo);
				}
				
			} catch (Exception exception) {
				MainViewModel.HandleException(exception);
			}
		}
		/// <summary>
		/// Kills a process that is still running and waits for it, then disposes and forgets it. It
		/// is called before each run, on stop and on window close, and does nothing when no process
		/// is tracked.
		/// </summary>
		private void CleanUpProcess() {
			lock (this.syncLock) {
				if (this.previousProcess != null) {
					if (!this.previousProcess.HasExited) {
						this.previousProcess.Kill();
						this.previousProcess.WaitForExit();
					}
					this.previousProcess.Dispose();
					this.previousProcess = null;
				}
			}
		}

		/// <summary>
		/// CallerMemberName makes the key the calling property's name. Start's enabled state
		/// changes only when the set goes from empty to one entry, so only that transition
		/// notifies. CleanError mirrors this when the last entry is removed.
		/// </summary>
		private void SetError([CallerMemberName] string memberName = "") {
			lock (this.syncLock) {
				if (this.errors.Add(memberName)) {
					if (this.errors.Count == 1) this.StartCommand.RaiseCanExecuteChanged();
				}
			}
		}
		private void CleanError([CallerMemberName] string memberName = "") {
			lock (this.syncLock) {
				if (this.errors.Remove(memberName)) {
					if (this.errors.Count == 0) this.StartCommand.RaiseCanExecuteChanged();
				}
			}
		}
		private bool HasErrors {
			get {
				lock (this.syncLock) {
					return this.errors.Count != 0;
				}
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Posts the event to the UI dispatcher at Background priority, so setters and timer code
		/// on any thread can call it. Listeners see the event later, not before this call returns.
		/// </summary>
		private void RaisePropertyChanged(PropertyChangedEventArgs args) {
			this.uiDispatcher.BeginInvoke(new Action(() => {
				this.PropertyChanged?.Invoke(this, args);
			}), DispatcherPriority.Background);
		}

		private void RaisePropertyChanged([CallerMemberName] string propertyName = "") {
			this.RaisePropertyChanged(new PropertyChangedEventArgs(propertyName));
		}

		[DebuggerHidden]
		[DebuggerStepThrough]
		private void TestFilePath(string filePath) {
			// Rejects null, empty or blank paths and anything not ending in .fae, ignoring case,
			// so run.FAE passes.
			if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("Invalid file path!");
			else if (!filePath.EndsWith(".fae", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Invalid file type!");
		}

		public string InputFilePath {
			get {
				lock (this.syncLock) {
					return this.inputFilePath;
				}
			}
			// The input must name an existing .fae file. A new value also becomes the output path,
			// which passes the same checks; an equal value only clears the error. On failure the
			// field stays unchanged, the property name joins the error set and the exception is
			// rethrown.
			[DebuggerHidden]
			[DebuggerStepThrough]
			set {
				try {
					this.TestFilePath(value);
					if (!File.Exists(value)) throw new ArgumentException("The file could not be found!");
					lock (this.syncLock) {
						if (!string.Equals(this.inputFilePath, value, StringComparison.Ordinal)) {
							this.inputFilePath = value;
							this.RaisePropertyChanged();
							this.OutputFilePath = value;
						}
						this.CleanError();
					}
				} catch {
					this.SetError();
					throw;
				}
			}
		}
		public string OutputFilePath {
			get {
				lock (this.syncLock) {
					return this.outputFilePath;
				}
			}
			// Works like the input setter, but the file need not exist; RunPrivoTo creates a
			// missing directory.
			[DebuggerHidden]
			[DebuggerStepThrough]
			set {
				try {
					this.TestFilePath(value);
					lock (this.syncLock) {
						if (!string.Equals(this.outputFilePath, value, StringComparison.Ordinal)) {
							this.outputFilePath = value;
							this.RaisePropertyChanged();
						}
						this.CleanError();
					}
				} catch {
					this.SetError();
					throw;
				}
			}
		}
		public DelegateCommand InputBrowseCommand { get; }
		public DelegateCommand OutputBrowseCommand { get; }

		private void OnInputBrowseClicked() {
			try {
				// CheckFileExists keeps the dialog from returning a missing file, and the setter
				// still checks the extension. Any exception from the setter goes to
				// HandleException.
				var filePanel = new Microsoft.Win32.OpenFileDialog();
				filePanel.CheckFileExists = true;
				filePanel.Filter = "PrivoTo projects (*.fae)|*.fae";
				filePanel.Title = "Open...";
				if (filePanel.ShowDialog(this.mainWindow) == true) {
					this.InputFilePath = filePanel.FileName;
				}
			} catch (Exception exception) {
				MainViewModel.HandleException(exception);
			}
		}
		private void OnOutputBrowseClicked() {
			try {
				var filePanel = new Microsoft.Win32.SaveFileDialog();
				filePanel.Filter = "PrivoTo projects (*.fae)|*.fae";
				filePanel.Title = "Save...";
				// There is no overwrite prompt, because each run adds a timestamp to the chosen
				// name.
				filePanel.OverwritePrompt = false;
				if (filePanel.ShowDialog(this.mainWindow) == true) {
					this.OutputFilePath = filePanel.FileName;
				}
			} catch (Exception exception) {
				MainViewModel.HandleException(exception);
			}
		}

		private const int MinimumIntervalMinutes = 1;

		public string IntervalString {
			get {
				lock (this.syncLock) {
					return this.intervalString;
				}
			}
			// A value is accepted only if ParseInterval succeeds. Errors are recorded under
			// IntervalString, which starts out valid at 20 and so is not in the initial error set.
			[DebuggerHidden]
			[DebuggerStepThrough]
			set {
				try {
					this.ParseInterval(value);
					lock (this.syncLock) {
						if (!string.Equals(this.intervalString, value, StringComparison.Ordinal)) {
							this.intervalString = value;
							this.RaisePropertyChanged();
						}
						this.CleanError();
					}
				} catch {
					this.SetError();
					throw;
				}
			}
		}
		/// <summary>
		/// Reads whole minutes in the current culture: 20 gives twenty minutes, 0 throws
		/// ArgumentException, and 1.5 or plain text throws FormatException.
		/// </summary>
		private TimeSpan ParseInterval(string interval) {
			if (!int.TryParse(interval, NumberStyles.Integer, CultureInfo.CurrentCulture, out var minutes)) throw new FormatException("Not a number!");
			else if (minutes < MinimumIntervalMinutes) throw new ArgumentException($"The minimum interval is {MinimumIntervalMinutes} minute(s)!");
			else return TimeSpan.FromMinutes(minutes);
			
		}

		/// <summary>
		/// Zero time left means the timer is reset, as before the first start or after a stop, so
		/// nothing is shown.
		/// </summary>
		public string NextMeasurementAt {
			get {
				var timeLeftUntilNextTick = this.intervalTimer.TimeLeftUntilNextTick;
				if (timeLeftUntilNextTick == TimeSpan.Zero) {
					return string.Empty;
				} else {
					// With 65 minutes left at local 13:00, the clock part reads 14:05.
					var local = (DateTime.UtcNow + timeLeftUntilNextTick).ToLocalTime();
					// The whole hours go in front, so 65 minutes shows as "1:05:00".
					return local.ToString("HH:mm", CultureInfo.CurrentCulture) + ",  in " + ((int)timeLeftUntilNextTick.TotalHours).ToString(CultureInfo.CurrentCulture) + ":" + timeLeftUntilNextTick.ToString("mm\\:ss", CultureInfo.CurrentCulture);
				}
			}
		}
		public DelegateCommand StartCommand { get; }
		public DelegateCommand StopCommand { get; }
		/// <summary>
		/// This is async void, so every failure is caught here. The interval is read only at start,
		/// so a later edit has no effect until the next start. The timer's first tick runs PrivoTo
		/// at once, and all four commands re-query because their predicates flip.
		/// </summary>
		private async void OnTimerStartClicked() {
			try {
				this.intervalTimer.Interval = this.ParseInterval(this.IntervalString);
				await this.intervalTimer.StartAsync();
				this.guiUpdateTimer.Start();
				this.RaisePropertyChanged(nameof(this.IsTimerRunning));
				this.RaisePropertyChanged(MainViewModel.NextMeasurementAtChangedArgs);
				this.StartCommand.RaiseCanExecuteChanged();
				this.StopCommand.RaiseCanExecuteChanged();
				this.InputBrowseCommand.RaiseCanExecuteChanged();
				this.OutputBrowseCommand.RaiseCanExecuteChanged();
			} catch (Exception exception) {
				MainViewModel.HandleException(exception);
			}
		}

		/// <summary>
		/// Ends the timer loop, then kills any PrivoTo process still running. The reset timer makes
		/// NextMeasurementAt empty.
		/// </summary>
		private async void OnTimerStopClicked() {
			try {
				await this.intervalTimer.StopAsync();
				this.guiUpdateTimer.Stop();
				this.CleanUpProcess();
				this.RaisePropertyChanged(nameof(this.IsTimerRunning));
				this.RaisePropertyChanged(MainViewModel.NextMeasurementAtChangedArgs);
				this.StartCommand.RaiseCanExecuteChanged();
				this.StopCommand.RaiseCanExecuteChanged();
				this.InputBrowseCommand.RaiseCanExecuteChanged();
				this.OutputBrowseCommand.RaiseCanExecuteChanged();
			} catch (Exception exception) {
				MainViewModel.HandleException(exception);
			}
		}
		/// <summary>
		/// Raises no change event on its own; start and stop raise it explicitly.
		/// </summary>
		public bool IsTimerRunning => this.intervalTimer.IsRunning;
		private void OnGuiTimerTick() {
			this.RaisePropertyChanged(MainViewModel.NextMeasurementAtChangedArgs);
		}
		private static readonly PropertyChangedEventArgs NextMeasurementAtChangedArgs = new PropertyChangedEventArgs(nameof(NextMeasurementAt));
		// Called once per interval, so no need to lock. Background thread.
		private void OnIntervalTimerTick() {
			// RunPrivoTo is moved onto the thread pool so that waiting on a killed process never
			// holds up the timer loop.
			Task.Run(() => this.RunPrivoTo());
		}
		/// <summary>
		/// With a debugger attached it breaks instead of logging. Otherwise the text goes to a file
		/// beside the assembly, named by the UTC round-trip time with colons replaced, since
		/// Windows file names cannot contain them. Any failure here is swallowed.
		/// </summary>
		public static void HandleException(Exception exception) {
			if (exception == null) return;
			try {
				if (Debugger.IsAttached) {
					Debugger.Break();
				} else {
					var dir = Path.GetDirectoryName(typeof(MainViewModel).Assembly.Location);
					var path = Path.Combine(dir, "exception_scheduler_" + DateTime.UtcNow.ToString("o").Replace(':', '_') + ".txt");
					File.WriteAllText(path, exception.ToString());
				}
			} catch {
				// Welp, we're sorry, there is nothing we can do. Not much anyway...
			}
		}
		/// <summary>
		/// Monitor locks are reentrant, so the input setter can assign the output path while it
		/// holds this lock.
		/// </summary>
		private readonly object syncLock = new object();
		private readonly Window mainWindow;
		private readonly Dispatcher uiDispatcher;
		private readonly DispatcherTimer guiUpdateTimer;
		private readonly Timer intervalTimer;
		/// <summary>
		/// Holds the names of properties whose last assignment failed validation. Start is enabled
		/// only while this set is empty.
		/// </summary>
		private readonly HashSet<string> errors;
		private string intervalString = "20"; // default
		private string inputFilePath;
		private string outputFilePath;
		private Process previousProcess;

		/// <summary>
		/// Kills a PrivoTo process started by the last tick when the window closes.
		/// </summary>
		internal void OnExit() {
			this.CleanUpProcess();
		}
	}
}
