using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Assemble.Publisher.Revit.Services
{
	/// <summary>
	///     Win32 helpers for unattended publishing: keeps the machine awake and answers a modal dialog
	///     of this process that the host's dialog events do not reach.
	/// </summary>
	public static class DialogUtilities
	{
		private const uint EsSystemRequired = 0x00000001;
		private const uint WmCommand = 0x0111;
		private const int IdOk = 1;

		private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

		[DllImport("kernel32.dll")]
		private static extern uint SetThreadExecutionState(uint esFlags);

		[DllImport("user32.dll")]
		private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

		[DllImport("user32.dll")]
		private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern int GetClassName(IntPtr hWnd, StringBuilder className, int maxCount);

		[DllImport("user32.dll")]
		private static extern bool IsWindowVisible(IntPtr hWnd);

		[DllImport("user32.dll")]
		private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

		/// <summary>
		///     Resets the system idle timer so the machine does not sleep during a long batch.
		/// </summary>
		public static void PreventIdle()
		{
			SetThreadExecutionState(EsSystemRequired);
		}

		/// <summary>
		///     Presses OK on the first visible standard dialog window of this process; false when there is none.
		/// </summary>
		public static bool HandleDialog()
		{
			var processId = (uint)Process.GetCurrentProcess().Id;
			var dialog = IntPtr.Zero;
			EnumWindows((hWnd, lParam) =>
			{
				var className = new StringBuilder(256);
				if (GetWindowThreadProcessId(hWnd, out var owner) != 0 && owner == processId && IsWindowVisible(hWnd)
					&& GetClassName(hWnd, className, className.Capacity) > 0 && className.ToString() == "#32770")
				{
					dialog = hWnd;
					return false;
				}

				return true;
			}, IntPtr.Zero);

			if (dialog == IntPtr.Zero)
			{
				return false;
			}

			SendMessage(dialog, WmCommand, new IntPtr(IdOk), IntPtr.Zero);
			return true;
		}
	}
}
