/*
 * Gathers diagnostic data for an error or log report, then saves or sends it through the
 * ErrorReport base. The two factories add app info, an optional project snapshot, a text summary,
 * a device id and a module list in a fixed order, and return null if any step throws. Info is
 * built from the properties set before it. It is rebuilt in BeforeSaving, so GUI state and an
 * email set after creation still reach info.txt. The save methods put files in the errorReports
 * folder under persistent app data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Zennorio.Core;
using Zennorio.Core.ErrorReport;
using ImpedRender.Library;

namespace LayoutRender.WindowsDX
{
	public class PrivoToErrorReport : ErrorReport
	{
		public string GuiState { get; set; } = string.Empty;

		private PrivoToErrorReport(Exception exception)
		{
			Exception = exception;
		}

		/// <summary>
		/// Builds a log-only report with no exception and no project copy. IsFatalError stays null,
		/// so the summary leaves out the fatal-error line.
		/// </summary>
		public static PrivoToErrorReport? FromLogs()
		{
			try
			{
				var report = new PrivoToErrorReport(null)
				{
					IsFatalError = null,
				};
				report.LoadAppInfo();
				report.UpdateInfo();
				report.AddDeviceId();
				report.AddProcessModules();

				return report;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// The null check sits outside the try, so a missing exception reaches the caller instead
		/// of turning into a null result.
		/// </summary>
		public static PrivoToErrorReport? FromException(Exception exception, bool isFatalError)
		{
			if (exception == null)
			{
				throw new ArgumentNullException(nameof(exception));
			}

			try
			{
				var report = new PrivoToErrorReport(exception)
				{
					IsFatalError = isFatalError,
				};
				// LoadAppInfo must run before UpdateInfo, which reads the fields it sets; if
				// AppVersion were still null, UpdateInfo would fail and leave Info null.
				report.LoadAppInfo();
				report.AddCurrentProject();
				report.UpdateInfo();
				report.AddDeviceId();
				report.AddProcessModules();

				return report;
			}
			catch
			{
				return null;
			}
		}

		public Exception? Exception { get; }

		public bool HasException => Exception != null;

		public bool? IsFatalError { get; private set; }

		/// <summary>
		/// Shared across all platforms.  Should be informative.
		/// E.g. "PrivoTo".
		/// </summary>
		public string? AppName { get; private set; }

		/// <summary>
		/// Platform on which we are running.  E.g. "Desktop".
		/// </summary>
		public string? PlatformName { get; private set; }

		public Version? AppVersion { get; private set; }

		public string? CurrentProjectName { get; private set; }

		public CultureInfo? AppLanguage { get; private set; }

		/// <summary>
		/// Defaults are set first, so if reading the main view model fails they remain: version 0.0
		/// and an empty project name. With no open project, the name becomes null instead.
		/// </summary>
		private void LoadAppInfo()
		{
			AppName         = "PrivoTo";
			PlatformName    = "Desktop";
			AppLanguage     = CultureInfo.GetCultureInfo("en-US");
			AppVersion      = new Version();
			CurrentProjectName = string.Empty;

			try
			{
				AppVersion = MainViewModel.AppVersion;

				var project = MainViewModel.Instance.ProjectViewModel;
				CurrentProjectName = project?.WindowTitleFileName;
			}
			catch
			{
			}
		}
		/// <summary>
		/// Adds up to two project files: a fresh save of the open project, named after its window
		/// title, and a copy of the last saved file as previous_save.fae. Both go to the temporary
		/// folder under a random name, and a failure only drops that file.
		/// </summary>
		private void AddCurrentProject()
		{
			try
			{
				var project = MainViewModel.Instance.ProjectViewModel;
				if (project == null)
				{
					return;
				}

				string projectDirPath = OutputViewModel.TemporaryAppDataDirectoryPath;
				Directory.CreateDirectory(projectDirPath);

				string projectFilePath = Path.Combine(projectDirPath, Guid.NewGuid().ToString("N") + ".fae");

				string zipEntryName = project.WindowTitleFileName + ".fae";

				try
				{
					if (project.TrySaveToWhilePreservingHasChanged(projectFilePath))
					{
						AddFile(projectFilePath, zipEntryName, true);
					}
				}
				catch
				{
					// Removes anything the failed save left behind.
					TryDeleteFile(projectFilePath);
				}

				// This might be the persistent file...  Or maybe it has been removed in the meantime:
				projectFilePath = projectFilePath.Replace(".fae", "_.fae");
				if (project.TryCopyCurrentProjectFileTo(projectFilePath))
				{
					AddFile(projectFilePath, "previous_save.fae", true);
				}
				else
				{
					TryDeleteFile(projectFilePath);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Nothing is cached: each read reloads the stored value and each write saves it.
		/// </summary>
		public static string? EmailAddress
		{
			get => TryLoadEmail();
			set => TrySaveEmail(value);
		}

		public string? Info { get; private set; }

		private void AddInfoTxt()
		{
			try
			{
				UpdateInfo();
				AddTextFile("info.txt", Info);
			}
			catch
			{
			}
		}
		/// <summary>
		/// Info is cleared first, so if any step throws, for example on a null AppVersion, it stays
		/// null rather than half built.
		/// </summary>
		private void UpdateInfo()
		{
			Info = null;

			try
			{
				var sb = new StringBuilder();

				sb.AppendLine("Contact info:");
				sb.Append("  Email: ").AppendLine(EmailAddress);
				sb.AppendLine();
				sb.AppendLine("Application:");
				sb.Append("  Name: ").AppendLine(AppName);
				sb.Append("  Version: ").AppendLine(AppVersion.ToString());
				sb.Append("  Platform: ").AppendLine(PlatformName);
				sb.Append("  Command line: ").AppendLine(Environment.CommandLine);
				sb.Append("  Current directory: ").AppendLine(Environment.CurrentDirectory);
				sb.Append("  Language: ").AppendLine(AppLanguage?.ToString());
				sb.Append("  Current project: ").AppendLine(CurrentProjectName);
				sb.Append("  GUI state: ").AppendLine(GuiState);
				sb.AppendLine();

				var thread = Thread.CurrentThread;
				sb.AppendLine("Other:");
				if (IsFatalError.HasValue)
				{
					sb.Append("  Fatal error: ").AppendLine(IsFatalError.Value.ToString()!);
				}
				sb.Append("  UtcNow: ")        .AppendLine(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssK", CultureInfo.InvariantCulture));
				sb.Append("  OS: ")            .AppendLine(Environment.OSVersion.VersionString);
				sb.Append("  OS Friendly Version: ")          .AppendLine(GetOSFriendlyVersion());
				// N0 with invariant culture groups thousands with commas and drops decimals:
				// 123456789 becomes 123,456,789.
				sb.Append("  WorkingSet: ")    .AppendLine(Environment.WorkingSet.ToString("N0", CultureInfo.InvariantCulture));
				sb.Append("  CurrentThread.CurrentCulture: ").AppendLine(thread.CurrentCulture.ToString());
				sb.Append("  CurrentThread.CurrentUICulture: ").AppendLine(thread.CurrentUICulture.ToString());
				sb.Append("  Region: ")        .AppendLine(System.Globalization.RegionInfo.CurrentRegion.EnglishName);
				sb.Append("  Time zone: ")     .AppendLine(TimeZoneInfo.Local.DisplayName);

				if (HasException)
				{
					string exceptionDump = Print(Exception!);
					sb.AppendLine();
					sb.AppendLine("Exception:");
					sb.Append(exceptionDump);
				}

				Info = sb.ToString();
			}
			catch
			{
				Info = null;
			}
		}
		/// <summary>
		/// Builds a readable OS name from registry values. Product P, display version V, build B
		/// and update revision 7 give "P V (build B.7)", with the vendor prefix added when P lacks
		/// it. Blank parts are left out, and any failure gives an empty string.
		/// </summary>
		private static string GetOSFriendlyVersion()
		{
			try
			{
				string productName   = HKLM_GetValue<string>("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ProductName", null);
				string releaseId     = HKLM_GetValue<string>("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "DisplayVersion", null);
				string currentBuild  = HKLM_GetValue<string>("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentBuild", null);
				string csdVersion    = HKLM_GetValue<string>("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CSDVersion", null);
				// UBR is read as an int, and -1 marks a missing value. It becomes null so that no
				// ".-1" suffix appears.
				int? ubr             = HKLM_GetValue<int>("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "UBR", -1);

				if (ubr == -1)
				{
					ubr = null;
				}

				if (productName != null && !productName.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase))
				{
					productName = "Microsoft " + productName;
				}

				return
					productName + PrefixIfNotEmpty(releaseId, ' ') + PrefixIfNotEmpty(csdVersion, ' ')
					+ " (build " + currentBuild + PrefixIfNotEmpty(ubr?.ToString(CultureInfo.InvariantCulture), '.') + ")";
			}
			catch
			{
			}
			return string.Empty;
		}
		/// <summary>
		/// Returns errorResult when the key or value is missing, or when the stored value is not a
		/// T, because the failing cast is caught.
		/// </summary>
		private static T HKLM_GetValue<T>(string path, string key, T errorResult = default)
		{
			try
			{
				var rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path);
				if (rk == null)
				{
					return errorResult;
				}
				using (rk)
				{
					object? result = rk.GetValue(key);
					if (result == null)
					{
						return errorResult;
					}
					return (T)result;
				}
			}
			catch
			{
			}
			return errorResult;
		}

		public string? DeviceId { get; private set; }
		/// <summary>
		/// A blank id is stored as null and not passed on.
		/// </summary>
		private void AddDeviceId()
		{
			try
			{
				DeviceId = GetDeviceId();
				if (string.IsNullOrWhiteSpace(DeviceId))
				{
					DeviceId = null;
					return;
				}

				AddDeviceId(DeviceId);
			}
			catch
			{
			}
		}
		public static string? GetDeviceId()
		{
			try
			{
				return
					GetSystemUUID()?.Trim();
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Queries WMI for the hardware UUID. Results are sorted and joined with commas, so values
		/// B and A give "A,B", and null comes back when none is found. Each result object is
		/// disposed even if reading it throws.
		/// </summary>
		private static string? GetSystemUUID()
		{
			var values = new List<string>();
			using (var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
			{
				using (var results = searcher.Get())
				{
					foreach (ManagementBaseObject findResult in results)
					{
						try
						{
							if (findResult["UUID"] is string s)
							{
								values.Add(s);
							}
						}
						finally
						{
							findResult.Dispose();
						}
					}
				}
			}

			values.Sort();
			if (values != null && values.Count > 0)
			{
				return string.Join(",", values.ToArray());
			}

			return null;
		}

		private void AddProcessModules()
		{
			try
			{
				AddTextFile("modules.csv", PrintProcessModules());
			}
			catch
			{
			}
		}
		/// <summary>
		/// Writes one CSV line per loaded module, file name then file version, each ended by CRLF.
		/// </summary>
		private static string PrintProcessModules()
		{
			var result = new StringBuilder();
			using var process = Process.GetCurrentProcess();
			foreach (ProcessModule module in process.Modules)
			{
				// Each field is read through a lambda so that AppendCsv can catch a failing module
				// and write <error> instead of ending the list.
				AppendCsv(result, () => module.FileName);
				result.Append(',');
				AppendCsv(result, () => module.FileVersionInfo.FileVersion);
				result.Append("\r\n");
			}

			return result.ToString();
		}
		private static void AppendCsv(StringBuilder sb, Func<string?> getString)
		{
			string str;
			try
			{
				str = getString() ?? string.Empty;
			}
			catch
			{
				str = "<error>";
			}

			if (HasCsvChar(str))
			{
				sb.Append(CsvEscape(str));
			}
			else
			{
				sb.Append(str);
			}
		}
		private static bool HasCsvChar(string str)
		{
			return str.IndexOfAny(CsvCharsToEscape) != -1;
		}
		/// <summary>
		/// Quotes the field and doubles any inner quotes: a,"b becomes "a,""b".
		/// </summary>
		private static string CsvEscape(string str)
		{
			return '"' + str.Replace("\"", "\"\"") + '"';
		}
		private static char[] CsvCharsToEscape = new char[] { ',', '"', };

		/// <summary>
		/// The base work runs first; info.txt is then rebuilt so it holds the values current at
		/// save time.
		/// </summary>
		protected override void BeforeSaving()
		{
			base.BeforeSaving();
			AddInfoTxt();
		}

		/// <summary>
		/// Returns failure with a null path when there is no report folder. If a later step throws,
		/// the path already built is kept so the caller can remove the file through DeleteFile.
		/// </summary>
		public async Task<SaveAndSendResult> TrySaveAndSendAsync(CancellationToken cancellationToken, IProgress<int>? progress = null)
		{
			string? filePath = null;
			try
			{
				string? dirPath = ErrorReportsDirPath;
				if (string.IsNullOrEmpty(dirPath))
				{
					return new SaveAndSendResult(false, null);
				}

				// The prefix separates reports with an exception (ErrorReport) from log-only ones
				// (Logs).
				string fileName = ToFileName(HasException ? "ErrorReport" : "Logs", AppName!, AppVersion!, PlatformName!);

				filePath = Path.Combine(dirPath!, fileName);
				bool success = await TrySaveAndSendAsync(filePath, cancellationToken, progress);
				return new SaveAndSendResult(success, filePath);
			}
			catch
			{
				return new SaveAndSendResult(false, filePath);
			}
		}

		public bool TrySave()
		{
			string? filePath = null;
			try
			{
				string? dirPath = ErrorReportsDirPath;
				if (string.IsNullOrEmpty(dirPath))
				{
					return false;
				}

				string fileName = ToFileName(HasException ? "ErrorReport" : "Logs", AppName!, AppVersion!, PlatformName!);

				filePath = Path.Combine(dirPath!, fileName);
				return TrySave(filePath);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Null when the persistent app data path is empty; otherwise its errorReports subfolder.
		/// </summary>
		public static string? ErrorReportsDirPath
		{
			get
			{
				string? appPath = OutputViewModel.PersistentAppDataDirectoryPath;
				if (string.IsNullOrEmpty(appPath))
				{
					return null;
				}
				return Path.Combine(appPath, "errorReports");
			}
		}

		public static void BeginSendUnsentReports()
		{
			BeginSendUnsentReports(ErrorReportsDirPath!);
		}

		public override string ToString()
		{
			return Info!;
		}

		public struct SaveAndSendResult
		{
			internal SaveAndSendResult(bool success, string? filePath)
			{
				Success = success;
				FilePath = filePath;
			}

			public bool Success { get; }
			public string? FilePath { get; }

			public void DeleteFile()
			{
				TryDeleteFile(FilePath);
			}
		}

		/// <summary>
		/// Trims the value and puts the prefix before it, or returns empty for null or blank input:
		/// (" 7 ", '.') gives ".7".
		/// </summary>
		internal static string PrefixIfNotEmpty(string? str, char prefix = ' ')
		{
			return string.IsNullOrWhiteSpace(str)
				? string.Empty
				: prefix + str!.Trim();
		}
	}

}
