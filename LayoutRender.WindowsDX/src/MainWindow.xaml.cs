using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Zennorio.Core;
using Zennorio.FLog;
using Zennorio.WinForms.Utils;
using ImpedRender.Library;
using ImpedRender.Library.ViewModel;

namespace LayoutRender.WindowsDX
{
	/// <summary>
	/// The main window: it creates the UI handler, the rendering host with its SensorGame and the
	/// MainViewModel; it draws a frame of the game into the render surface at every WPF frame, and
	/// it turns every unhandled exception into an error report.
	/// </summary>
	public partial class MainWindow : Window
	{
		private readonly DispatcherUIHandler uiHandler;
		private readonly OffscreenGamePlatform platform;
		private readonly SensorGame game;
		private readonly MainViewModel viewModel;
		private WriteableBitmap frame;
		private byte[] framePixels;

		public MainWindow()
		{
			InitializeComponent();

			ErrorReportSource.UnhandledException += ErrorReportSource_UnhandledException;

			this.uiHandler = new DispatcherUIHandler(this.Dispatcher);
			this.platform = new OffscreenGamePlatform(1, 1);
			this.game = new SensorGame(this.platform);
			this.game.Initialize();

			this.viewModel = new MainViewModel(this.uiHandler, this, this.game, this.SavePngImage);
			this.DataContext = this.viewModel;
			this.mouseOverValueText.DataContext = this.game;

			this.RestoreWindowArea(this.viewModel.SettingsVM.LastMainWindowArea);

			CompositionTarget.Rendering += CompositionTarget_Rendering;
		}

		private void RestoreWindowArea(WindowRect area)
		{
			// A position on a screen that is no longer there is not restored.
			if (area == null || area.Width <= 0 || area.Height <= 0) return;
			var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
			if (!screen.IntersectsWith(new Rect(area.Left, area.Top, area.Width, area.Height))) return;

			this.WindowStartupLocation = WindowStartupLocation.Manual;
			this.Left = area.Left;
			this.Top = area.Top;
			this.Width = area.Width;
			this.Height = area.Height;
			if (area.IsMaximized)
			{
				this.WindowState = WindowState.Maximized;
			}
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			this.ResizeRenderSurface();
		}

		private void Window_Closing(object sender, CancelEventArgs e)
		{
			// The unattended run has saved what it could and asks nothing.
			bool abort = false;
			if (!this.viewModel.IsReadSaveExit)
			{
				this.viewModel.NotifyUserIfProjectChangedAndOptionallySave(out abort);
			}
			if (abort)
			{
				e.Cancel = true;
				return;
			}

			// Running work is stopped: the evaluation, the measurement and the caliper.
			this.viewModel.EvaluationVM.IterVM.AbortAutoIterate();
			var layer = this.viewModel.ProjectViewModel.CurrentLayer;
			if (layer.MeasurementViewModel.StopCommand.CanExecute(null))
			{
				layer.MeasurementViewModel.StopCommand.Execute(null);
			}
			var caliper = layer.SensorLayoutViewModel.BtCaliperVM;
			if (caliper.Status != BluetoothCaliperViewModel.StatusOption.Stopped)
			{
				caliper.StartStopCommand.Execute(null);
			}

			var bounds = this.WindowState == WindowState.Normal ? new Rect(this.Left, this.Top, this.Width, this.Height) : this.RestoreBounds;
			this.viewModel.SettingsVM.LastMainWindowArea = new WindowRect(bounds.Left, bounds.Top, bounds.Width, bounds.Height, this.WindowState == WindowState.Maximized);
			this.viewModel.SettingsVM.Save();
		}

		/// <summary>
		/// The scheduler's unattended run (--command ReadSaveExit), on the project loaded from the
		/// command line: one reading of the current layer; once the measurement is back at
		/// Disconnected, the project is saved to outputFilePath if the reading produced measurements,
		/// and the program exits with 0 if the output was written, else 1.
		/// </summary>
		public void BeginReadSaveExit(string outputFilePath)
		{
			this.viewModel.IsReadSaveExit = true;
			var measurement = this.viewModel.ProjectViewModel.CurrentLayer.MeasurementViewModel;
			PropertyChangedEventHandler onChanged = null;
			onChanged = (sender, e) =>
			{
				if (e.PropertyName == nameof(MeasurementViewModel.Status) && measurement.Status == MeasurementViewModel.StatusOptions.Disconnected)
				{
					// A first-command timeout passes Disconnected and posts its retry: checked behind it.
					this.uiHandler.BeginInvoke(() =>
					{
						if (measurement.Status != MeasurementViewModel.StatusOptions.Disconnected) return;
						measurement.PropertyChanged -= onChanged;
						// Only a reading that read every row of the order ends as Finished; its
						// measurements are in the project by the time it is Disconnected.
						bool measured = measurement.ReadingVM?.TaskStopReason == ReadingViewModel.StopReason.Finished;
						this.EndReadSaveExit(measured ? outputFilePath : null);
					});
				}
			};

			// Started once the load's posted work has run.
			this.uiHandler.BeginInvoke(() =>
			{
				if (MainViewModel.CommandLineProjectPath == null || !this.viewModel.ProjectViewModel.CurrentLayer.SensorLayoutViewModel.ShapeHasValidParameters)
				{
					FLog.Error("ReadSaveExit: no project with a valid sensor layout was loaded.");
					this.EndReadSaveExit(null);
					return;
				}

				measurement.PropertyChanged += onChanged;
				measurement.StartCommand.Execute(null);
				if (measurement.Status == MeasurementViewModel.StatusOptions.Disconnected)
				{
					// No reading started (no device set in the options, or no measurement order).
					FLog.Error("ReadSaveExit: no reading started: no PrivoTo device with a present port is set in the options, or no measurement order could be written.");
					measurement.PropertyChanged -= onChanged;
					this.EndReadSaveExit(null);
				}
			});
		}

		private void EndReadSaveExit(string outputFilePath)
		{
			int exitCode = 1;
			if (!string.IsNullOrEmpty(outputFilePath))
			{
				try
				{
					string path = Path.GetFullPath(outputFilePath);
					var storage = new DotNetStorage(Path.GetDirectoryName(path));
					this.viewModel.ProjectViewModel.SetProjectFile(storage, storage.RootDirectory.Combine(Path.GetFileName(path), false));
					this.viewModel.ProjectViewModel.SaveProject();
					exitCode = 0;
				}
				catch (Exception ex)
				{
					FLog.Error("ReadSaveExit: the project could not be saved to " + outputFilePath, ex);
				}
			}
			else
			{
				FLog.Error("ReadSaveExit: the reading produced no measurements, or no --output was given; nothing saved.");
			}

			Application.Current.Shutdown(exitCode);
		}

		private void Window_Closed(object sender, EventArgs e)
		{
			CompositionTarget.Rendering -= CompositionTarget_Rendering;
			this.game.Dispose();
			this.platform.Dispose();
		}

		private void Exit_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		private void About_Click(object sender, RoutedEventArgs e)
		{
			MessageBox.Show(this, this.viewModel.WindowTitle, "About", MessageBoxButton.OK, MessageBoxImage.Information);
		}

		/// <summary>
		/// Sends the program's logs, without an exception, after the user has confirmed in the
		/// error report window.
		/// </summary>
		private async void SendLogs_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var report = PrivoToErrorReport.FromLogs();
				if (report == null) return;

				if (new ErrorReportWindow { Owner = this, Title = "Send logs" }.ShowDialog() == true)
				{
					await report.TrySaveAndSendAsync(CancellationToken.None);
				}
			}
			catch (Exception ex)
			{
				FLog.Warn("Sending the logs failed.", ex);
			}
		}

		/// <summary>
		/// The parameter whose box has the focus is the one the caliper writes next.
		/// </summary>
		private void ShapeParameterList_GotFocus(object sender, RoutedEventArgs e)
		{
			if ((e.OriginalSource as FrameworkElement)?.DataContext is SensorLayoutViewModel.ShapeParameterViewModel parameter)
			{
				this.viewModel.ProjectViewModel.CurrentLayer.SensorLayoutViewModel.Select(parameter);
			}
		}

		private void RenderSurface_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			this.ResizeRenderSurface();
		}

		/// <summary>
		/// The host renders at the surface's size in device pixels, so a frame is shown 1:1.
		/// </summary>
		private void ResizeRenderSurface()
		{
			var dpi = VisualTreeHelper.GetDpi(this);
			int width = Math.Max(1, (int)Math.Round(this.renderSurface.ActualWidth * dpi.DpiScaleX));
			int height = Math.Max(1, (int)Math.Round(this.renderSurface.ActualHeight * dpi.DpiScaleY));
			if (this.frame != null && this.frame.PixelWidth == width && this.frame.PixelHeight == height) return;

			this.platform.Resize(width, height);
			this.frame = new WriteableBitmap(width, height, dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Bgra32, null);
			this.framePixels = new byte[width * height * 4];
			this.renderImage.Source = this.frame;
		}

		/// <summary>
		/// One game frame per WPF frame, with the mouse over the surface; its pixels (R, G, B, A)
		/// are copied into the image (B, G, R, A).
		/// </summary>
		private void CompositionTarget_Rendering(object sender, EventArgs e)
		{
			if (this.frame == null) return;

			var dpi = VisualTreeHelper.GetDpi(this);
			var position = System.Windows.Input.Mouse.GetPosition(this.renderSurface);
			var mouse = new Microsoft.Xna.Framework.Input.MouseState((int)(position.X * dpi.DpiScaleX), (int)(position.Y * dpi.DpiScaleY), 0,
				ToButtonState(System.Windows.Input.Mouse.LeftButton), ToButtonState(System.Windows.Input.Mouse.MiddleButton), ToButtonState(System.Windows.Input.Mouse.RightButton),
				Microsoft.Xna.Framework.Input.ButtonState.Released, Microsoft.Xna.Framework.Input.ButtonState.Released);

			this.platform.RenderFrame(this.game, mouse);
			this.platform.GetPixels(this.framePixels);
			for (int i = 0; i < this.framePixels.Length; i += 4)
			{
				byte red = this.framePixels[i];
				this.framePixels[i] = this.framePixels[i + 2];
				this.framePixels[i + 2] = red;
			}
			this.frame.WritePixels(new Int32Rect(0, 0, this.frame.PixelWidth, this.frame.PixelHeight), this.framePixels, this.frame.PixelWidth * 4, 0);
		}

		private static Microsoft.Xna.Framework.Input.ButtonState ToButtonState(System.Windows.Input.MouseButtonState state)
		{
			return state == System.Windows.Input.MouseButtonState.Pressed ? Microsoft.Xna.Framework.Input.ButtonState.Pressed : Microsoft.Xna.Framework.Input.ButtonState.Released;
		}

		/// <summary>
		/// Writes the current picture as a PNG into the stream and closes it.
		/// </summary>
		private void SavePngImage(Stream stream)
		{
			using (stream)
			using (var png = this.platform.GetScreenshotStream())
			{
				png.CopyTo(stream);
			}
		}

		// error reports

		private static readonly object reportSyncLock = new object();
		private static readonly HashSet<string> reportedSources = new HashSet<string>(StringComparer.Ordinal);
		private static bool isReportWindowOpen;

		/// <summary>
		/// The renderers report from every frame, so each source line is reported once per run.
		/// </summary>
		private static void ErrorReportSource_UnhandledException(Exception ex, bool showGui, string guiState, string file, string member, int line)
		{
			lock (reportSyncLock)
			{
				if (!reportedSources.Add(file + ":" + member + ":" + line)) return;
			}

			HandleException(ex, false, showGui, guiState, null);
		}

		public static void HandleException(Exception ex)
		{
			HandleException(ex, false, true, null, null);
		}

		public static void HandleException(Exception ex, bool isFatalError, bool showGui, Action<PrivoToErrorReport> prepareReport)
		{
			HandleException(ex, isFatalError, showGui, null, prepareReport);
		}

		/// <summary>
		/// Logs the exception and makes an error report of it on the UI thread: the callback may
		/// add to it, the error report window asks whether to send it, and it is sent, dropped when
		/// the window was closed without Send, or kept to be sent at the next start. A fatal
		/// error's report is kept before this returns, as the process may end right after. Never
		/// throws.
		/// </summary>
		private static void HandleException(Exception ex, bool isFatalError, bool showGui, string guiState, Action<PrivoToErrorReport> prepareReport)
		{
			try
			{
				FLog.Error(isFatalError ? "Fatal error" : "Unhandled exception", ex);

				var dispatcher = Application.Current?.Dispatcher;
				if (dispatcher == null || dispatcher.CheckAccess())
				{
					Report(ex, isFatalError, showGui, guiState, prepareReport);
				}
				else if (isFatalError)
				{
					dispatcher.Invoke(() => Report(ex, isFatalError, showGui, guiState, prepareReport));
				}
				else
				{
					dispatcher.BeginInvoke((Action)(() => Report(ex, isFatalError, showGui, guiState, prepareReport)));
				}
			}
			catch
			{
			}
		}

		private static async void Report(Exception ex, bool isFatalError, bool showGui, string guiState, Action<PrivoToErrorReport> prepareReport)
		{
			try
			{
				var report = PrivoToErrorReport.FromException(ex, isFatalError);
				if (report == null) return;

				if (guiState != null)
				{
					report.GuiState = guiState;
				}
				prepareReport?.Invoke(report);

				bool send = false;
				bool declined = false;
				// One report window at a time; a report raised meanwhile is kept without asking.
				if (showGui && !isReportWindowOpen && Application.Current != null)
				{
					isReportWindowOpen = true;
					try
					{
						var window = new ErrorReportWindow();
						var owner = Application.Current.MainWindow;
						if (owner != null && owner.IsVisible)
						{
							window.Owner = owner;
						}
						send = window.ShowDialog() == true;
						declined = !send;
					}
					finally
					{
						isReportWindowOpen = false;
					}
				}

				if (send && !isFatalError)
				{
					await report.TrySaveAndSendAsync(CancellationToken.None);
				}
				else if (!declined || isFatalError)
				{
					report.TrySave();
				}
			}
			catch (Exception reportException)
			{
				FLog.Error("The error report could not be made.", reportException);
			}
		}
	}
}
