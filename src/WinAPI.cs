using System;
using System.Runtime.InteropServices;

namespace Library {
	/// <summary>@en
	/// Windows user32 functions used to show and place the Tip Popup windows
	/// </summary>
	public class WinAPI {
		/// <summary>@en
		/// Shows the window in the given way (e.g. SW_SHOWNOACTIVATE = 4)
		/// </summary>
		[DllImport("user32.dll")]
		public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

		/// <summary>@en
		/// Moves and sizes the window
		/// </summary>
		[DllImport("user32.dll")]
		public static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);
	}
}
