using System;
using System.Runtime.InteropServices;
using System.Text;

namespace GlobalStuff
{
	/// <summary>
	/// The shell's browse dialog with files shown, so one dialog picks a file or a folder (custom
	/// scan target, scan exclusions). GUI-only, so it lives in LandeFen.exe.
	/// </summary>
	public class BrowseFileOrFolder
	{
		private const uint BIF_NEWDIALOGSTYLE = 0x0040;
		private const uint BIF_NONEWFOLDERBUTTON = 0x0200;
		private const uint BIF_BROWSEINCLUDEFILES = 0x4000;
		private const uint BFFM_INITIALIZED = 1;
		private const uint BFFM_SETSELECTIONW = 0x0400 + 103;

		private delegate int BrowseCallbackProc(IntPtr hwnd, uint msg, IntPtr lParam, IntPtr lpData);

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct BROWSEINFO
		{
			public IntPtr hwndOwner;
			public IntPtr pidlRoot;
			public IntPtr pszDisplayName;
			public string lpszTitle;
			public uint ulFlags;
			public BrowseCallbackProc lpfn;
			public IntPtr lParam;
			public int iImage;
		}

		[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
		private static extern IntPtr SHBrowseForFolder(ref BROWSEINFO bi);

		[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
		private static extern bool SHGetPathFromIDList(IntPtr pidl, StringBuilder path);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, string lParam);

		/// <summary>
		/// Returns the chosen file or folder, or null when the dialog is cancelled. title is shown
		/// above the tree and initialPath is selected when the dialog opens (both may be null).
		/// </summary>
		public string SelectFileOrFolder(string title, string initialPath, IntPtr ownerHwnd)
		{
			var displayName = Marshal.AllocCoTaskMem(260 * 2);
			try
			{
				var bi = new BROWSEINFO
				{
					hwndOwner = ownerHwnd,
					pszDisplayName = displayName,
					lpszTitle = title,
					ulFlags = BIF_NEWDIALOGSTYLE | BIF_NONEWFOLDERBUTTON | BIF_BROWSEINCLUDEFILES,
					lpfn = (hwnd, msg, lParam, lpData) =>
					{
						if (msg == BFFM_INITIALIZED && !string.IsNullOrEmpty(initialPath))
						{
							SendMessage(hwnd, BFFM_SETSELECTIONW, (IntPtr)1, initialPath);
						}
						return 0;
					}
				};
				var pidl = SHBrowseForFolder(ref bi);
				if (pidl == IntPtr.Zero)
				{
					return null;
				}
				var path = new StringBuilder(260);
				var found = SHGetPathFromIDList(pidl, path);
				Marshal.FreeCoTaskMem(pidl);
				return found ? path.ToString() : null;
			}
			catch (Exception ex)
			{
				MyLogManager.MyLoggers.AvLog2Error("BrowseFileOrFolder.SelectFileOrFolder", ex);
				return null;
			}
			finally
			{
				Marshal.FreeCoTaskMem(displayName);
			}
		}
	}
}
