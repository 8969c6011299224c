using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Zennorio.Core.Api;

namespace Zennorio.Core.ErrorReport
{
	/// <summary>
	/// An error or log report: named entries (texts, files, the log file) saved as a zip and uploaded to our server.
	/// A report that could not be sent stays on disk, and <see cref="BeginSendUnsentReports"/> sends it later.
	/// The Try methods never throw.
	/// </summary>
	public class ErrorReport
	{
		private readonly ErrorReportProject project = new ErrorReportProject();
		private readonly List<string> filesToDelete = new List<string>();

		/// <summary>
		/// The server address handed to the <see cref="ApiSession"/>; null for its own.
		/// </summary>
		public static string ApiBaseUrl { get; set; }

		private static string EmailFilePath
			=> Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zennorio", "errorReportEmail.txt");

		/// <summary>
		/// Adds the file as the entry <paramref name="entryName"/>; with <paramref name="deleteFileWhenDone"/> the file is deleted once
		/// the report is saved.
		/// </summary>
		public void AddFile(string filePath, string entryName, bool deleteFileWhenDone)
		{
			this.project.AddEntry(entryName, new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));

			if(deleteFileWhenDone)
				this.filesToDelete.Add(filePath);
		}

		public void AddFile(string filePath, bool deleteFileWhenDone)
			=> this.AddFile(filePath, Path.GetFileName(filePath), deleteFileWhenDone);

		public void AddTextFile(string entryName, string content)
			=> this.project.AddEntry(entryName, new MemoryStream(new UTF8Encoding(false).GetBytes(content)));

		public void AddDeviceId(string deviceId)
			=> this.AddTextFile("deviceId.txt", deviceId);

		/// <summary>
		/// The exception with its inner exceptions and stack traces, and the data attached to each.
		/// </summary>
		public static string Print(Exception exception)
		{
			var text = new StringBuilder().AppendLine(exception?.ToString());

			for(var ex = exception; ex != null; ex = ex.InnerException)
			{
				foreach(DictionaryEntry data in ex.Data)
					text.Append(ex.GetType().Name).Append(".Data[").Append(data.Key).Append("]: ").AppendLine(Convert.ToString(data.Value, CultureInfo.InvariantCulture));
			}

			return text.ToString();
		}

		/// <summary>
		/// E.g. "ErrorReport_PrivoTo_1.2.0.0_Desktop_20240102T030405678Z.zip".
		/// </summary>
		public static string ToFileName(string kind, string appName, Version appVersion, string platformName)
			=> kind + "_" + appName + "_" + appVersion + "_" + platformName + "_" + DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmssfff'Z'", CultureInfo.InvariantCulture) + ".zip";

		public static bool TryDeleteFile(string path)
		{
			try
			{
				if(string.IsNullOrEmpty(path) || !File.Exists(path))
					return false;

				File.Delete(path);
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// The e-mail address saved by <see cref="TrySaveEmail"/>, in this user's folder; null if there is none.
		/// </summary>
		public static string TryLoadEmail()
		{
			try
			{
				return File.Exists(EmailFilePath) ? File.ReadAllText(EmailFilePath) : null;
			}
			catch
			{
				return null;
			}
		}

		public static void TrySaveEmail(string email)
		{
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(EmailFilePath));
				File.WriteAllText(EmailFilePath, email ?? string.Empty);
			}
			catch(Exception ex)
			{
				Zennorio.FLog.FLog.Warn("Could not save the e-mail address!", ex);
			}
		}

		/// <summary>
		/// Adds the log file; derived reports add their own entries after calling this.
		/// </summary>
		protected virtual void BeforeSaving()
		{
			var logFilePath = Zennorio.FLog.FLog.LogFilePath;

			if(File.Exists(logFilePath))
				this.AddFile(logFilePath, false);
		}

		/// <summary>
		/// Saves the report at <paramref name="filePath"/>; a file partly written is deleted. Either way the files added for deletion
		/// are deleted.
		/// </summary>
		public bool TrySave(string filePath)
		{
			try
			{
				this.BeforeSaving();

				var storage = new DotNetStorage(Path.GetDirectoryName(Path.GetFullPath(filePath)));
				this.project.File.Storage = storage;
				this.project.File.Path = storage.RootDirectory.Combine(Path.GetFileName(filePath), false);
				this.project.File.Save();

				return true;
			}
			catch(Exception ex)
			{
				Zennorio.FLog.FLog.Error("Could not save the error report " + filePath + "!", ex);
				TryDeleteFile(filePath);

				return false;
			}
			finally
			{
				foreach(var file in this.filesToDelete)
					TryDeleteFile(file);

				this.filesToDelete.Clear();
			}
		}

		/// <summary>
		/// Saves the report at <paramref name="filePath"/> and uploads it; once sent, the file is deleted. A report that could not be
		/// sent stays there for <see cref="BeginSendUnsentReports"/>.
		/// </summary>
		/// <returns>Whether the report was sent.</returns>
		public async Task<bool> TrySaveAndSendAsync(string filePath, CancellationToken cancellationToken, IProgress<int> progress)
		{
			if(!this.TrySave(filePath))
				return false;

			progress?.Report(50);

			try
			{
				cancellationToken.ThrowIfCancellationRequested();
				await SendAsync(this.project);
			}
			catch(Exception ex)
			{
				Zennorio.FLog.FLog.Warn("Could not send the error report; it stays at " + filePath + " to be sent later.", ex);
				return false;
			}

			TryDeleteFile(filePath);
			progress?.Report(100);

			return true;
		}

		/// <summary>
		/// Sends the reports saved in <paramref name="directoryPath"/> in the background, deleting each once sent.
		/// </summary>
		public static void BeginSendUnsentReports(string directoryPath)
		{
			Task.Run(async () =>
			{
				try
				{
					if(string.IsNullOrEmpty(directoryPath) || !Directory.Exists(directoryPath))
						return;

					var storage = new DotNetStorage(directoryPath);

					foreach(var filePath in Directory.GetFiles(directoryPath, "*.zip"))
					{
						try
						{
							using(var report = new ErrorReportProject())
							{
								report.File.Storage = storage;
								report.File.Path = storage.RootDirectory.Combine(Path.GetFileName(filePath), false);
								report.File.Load();

								await SendAsync(report);
							}

							TryDeleteFile(filePath);
						}
						catch(Exception ex)
						{
							Zennorio.FLog.FLog.Warn("Could not send the error report " + filePath + "!", ex);
						}
					}
				}
				catch(Exception ex)
				{
					Zennorio.FLog.FLog.Warn("Could not send the unsent error reports!", ex);
				}
			});
		}

		private static async Task SendAsync(ErrorReportProject report)
		{
			using(var session = new ApiSession(new DotNetHttpClient { BaseUrl = ApiBaseUrl }))
				await session.UploadErrorReport(report);
		}
	}
}
