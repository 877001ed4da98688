// Replacement for the part of the framework's Microsoft.VisualBasic.dll that ImageFileManager calls:
// Debian's Mono has no Microsoft.VisualBasic.dll. No dialogs are shown; SendToRecycleBin moves the
// folder into the desktop's recycle bin (the freedesktop.org trash), the other option deletes it.
using System;
using System.IO;

namespace Microsoft.VisualBasic.FileIO
{
	public enum UIOption
	{
		AllDialogs = 3,
	}

	public enum RecycleOption
	{
		DeletePermanently = 2,
		SendToRecycleBin = 3,
	}

	public enum UICancelOption
	{
		DoNothing = 2,
	}

	public static class FileSystem
	{
		public static void DeleteDirectory(string directory, UIOption showUI, RecycleOption recycle, UICancelOption onUserCancel)
		{
			var path = Path.GetFullPath(directory);
			if (recycle != RecycleOption.SendToRecycleBin)
			{
				Directory.Delete(path, true);
				return;
			}

			var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
			if (string.IsNullOrEmpty(dataHome))
			{
				dataHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
			}
			var files = Directory.CreateDirectory(Path.Combine(dataHome, "Trash", "files")).FullName;
			var info = Directory.CreateDirectory(Path.Combine(dataHome, "Trash", "info")).FullName;

			var baseName = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
			var name = baseName;
			for (var i = 2; File.Exists(Path.Combine(info, name + ".trashinfo")) || Directory.Exists(Path.Combine(files, name)); ++i)
			{
				name = baseName + "." + i;
			}
			File.WriteAllText(Path.Combine(info, name + ".trashinfo"),
				"[Trash Info]\nPath=" + Uri.EscapeUriString(path) + "\nDeletionDate=" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "\n");
			Directory.Move(path, Path.Combine(files, name));
		}
	}
}
