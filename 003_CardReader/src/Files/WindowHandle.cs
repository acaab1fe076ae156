/*
 * Enables or greys out the Close command of a window's system menu through user32 calls.
 */
using System;
using System.Runtime.InteropServices;

namespace CardReader.Files
{
	public static class WindowHandle
	{
		private const int SC_CLOSE = 0xF060;

		private const int MF_ENABLED = 0x0;
		private const int MF_GREYED = 0x1;

		[DllImport("user32")]
		private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool revert);

		[DllImport("user32")]
		private static extern int EnableMenuItem(IntPtr hWndMenu, int itemID, int enable);

		public static void CloseEnabled(IntPtr handle, bool enabledisable)
		{
			// Passing false gets the window's own menu for changing. True selects MF_ENABLED and
			// false selects MF_GREYED.
			EnableMenuItem(GetSystemMenu(handle, false), WindowHandle.SC_CLOSE, enabledisable ? WindowHandle.MF_ENABLED : WindowHandle.MF_GREYED);
		}
	}
}
