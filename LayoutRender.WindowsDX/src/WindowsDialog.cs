using System.Windows;
using Microsoft.Win32;

namespace LayoutRender.WindowsDX
{
	/// <summary>
	/// The open and save file dialogs, owned by the main window; each returns true only when the
	/// user confirms, and then gives the chosen absolute path.
	/// </summary>
	public static class WindowsDialog
	{
		public static bool OpenFileDialog(string title, string filter, out string nativeFilePath)
		{
			var dialog = new OpenFileDialog
			{
				Title = title,
				Filter = filter,
				CheckFileExists = true,
			};

			return Show(dialog, out nativeFilePath);
		}

		public static bool SaveFileDialog(string title, string filter, out string nativeFilePath)
		{
			var dialog = new SaveFileDialog
			{
				Title = title,
				Filter = filter,
				AddExtension = true,
				OverwritePrompt = true,
			};

			return Show(dialog, out nativeFilePath);
		}

		private static bool Show(FileDialog dialog, out string nativeFilePath)
		{
			var owner = Application.Current?.MainWindow;
			if ((owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog()) == true)
			{
				nativeFilePath = dialog.FileName;
				return true;
			}

			nativeFilePath = null;
			return false;
		}
	}
}
