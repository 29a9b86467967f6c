/*
 * Declares user32 calls that read the cursor position and read or write a window's style value.
 * GWL_EXSTYLE selects the extended style for GetWindowLong and SetWindowLong. WS_EX_LAYERED and
 * WS_EX_TRANSPARENT are bits that can be ORed into that style.
 */
using System;

using System.Windows.Interop;
using System.Windows;
using System.Runtime.InteropServices;

namespace SolvoZo.Goldfish.Client.Helper
{
	public static class Win32
	{
		/// <summary>
		/// Sequential layout matches the native two-int POINT that GetCursorPos fills.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct POINT
		{
			public int X;
			public int Y;

			public POINT(int x, int y)
			{
				this.X = x;
				this.Y = y;
			}
		}

		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		public static extern bool GetCursorPos(out POINT pt);

		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

		[DllImport("user32.dll", CharSet = CharSet.Auto)]
		public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int newVal);

		public static int GWL_EXSTYLE = -20;
		public static int WS_EX_LAYERED = 0x00080000;
		public static int WS_EX_TRANSPARENT = 0x00000020;
	}
}
