// Stand-in for Syroot.Windows.IO.KnownFolder and KnownFolderType from the package
// Syroot.Windows.IO.KnownFolders (not served here): the current user's path of a Windows known
// folder, asked of the shell with SHGetKnownFolderPath (shell32.dll).
using System.Runtime.InteropServices;

namespace Syroot.Windows.IO;

public enum KnownFolderType
{
	Downloads
}

public class KnownFolder
{
	private readonly Guid m_folderId;

	public KnownFolder(KnownFolderType type)
	{
		m_folderId = type switch
		{
			KnownFolderType.Downloads => new Guid("374DE290-123F-4565-9164-39C4925E467B"),
			_ => throw new ArgumentOutOfRangeException(nameof(type))
		};
	}

	/// <summary>The folder's current path for the current user</summary>
	public string Path
	{
		get
		{
			int result = SHGetKnownFolderPath(m_folderId, 0, IntPtr.Zero, out IntPtr path);
			try
			{
				Marshal.ThrowExceptionForHR(result);
				return Marshal.PtrToStringUni(path)!;
			}
			finally
			{
				Marshal.FreeCoTaskMem(path);
			}
		}
	}

	[DllImport("shell32.dll", ExactSpelling = true)]
	private static extern int SHGetKnownFolderPath(in Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);
}
