using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using Zennorio.FLog;

namespace LayoutRender.WindowsDX
{
	/// <summary>
	/// Starts the program: the log goes beside the settings, every unhandled exception reaches
	/// MainWindow.HandleException, the main window opens (and runs the command line's command, if
	/// any), and error reports kept from earlier runs are sent.
	/// </summary>
	public partial class App : Application
	{
		private void Application_Startup(object sender, StartupEventArgs e)
		{
			try
			{
				Directory.CreateDirectory(OutputViewModel.PersistentAppDataDirectoryPath);
				FLog.LogDirectory = OutputViewModel.PersistentAppDataDirectoryPath;
			}
			catch (Exception ex)
			{
				FLog.Warn("The application data folder could not be created.", ex);
			}

			// Error reports go to the error-report server on this machine (stubs/ErrorReportServer).
			PrivoToErrorReport.ApiBaseUrl = "http://127.0.0.1:5656";

			AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
			TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

			// On parse errors the program starts as without a command.
			CommandLine commandLine = CommandLine.Parse(out var parsingErrors);
			if (commandLine == null)
			{
				FLog.Warn("The command line could not be parsed: " + string.Join(", ", parsingErrors));
			}

			try
			{
				var window = new MainWindow();
				this.MainWindow = window;
				window.Show();

				if (commandLine?.Command == CommandLine.BasicOperations.ReadSaveExit)
				{
					window.BeginReadSaveExit(commandLine.OutputFilePath);
				}
			}
			catch (Exception ex)
			{
				// Without its main window the program cannot go on.
				LayoutRender.WindowsDX.MainWindow.HandleException(ex, true, true, null);
				this.Shutdown(1);
				return;
			}

			PrivoToErrorReport.BeginSendUnsentReports();
		}

		private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			e.Handled = true;
			LayoutRender.WindowsDX.MainWindow.HandleException(e.Exception, false, true, null);
		}

		private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			// The process ends after this handler returns, so the report is kept, not sent: it is
			// sent at the next start.
			var exception = e.ExceptionObject as Exception ?? new Exception("Unhandled exception: " + e.ExceptionObject);
			LayoutRender.WindowsDX.MainWindow.HandleException(exception, true, true, null);
		}

		private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
		{
			e.SetObserved();
			LayoutRender.WindowsDX.MainWindow.HandleException(e.Exception, false, false, null);
		}
	}
}
