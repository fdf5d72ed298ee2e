/*
 * Window helpers. One changes window state under dialog-aware rules and then activates the window.
 * The other two clear title-bar button bits in the Win32 style, read with GetWindowLongPtr and
 * written back with SetWindowLongPtr.
 */
using System.Windows;
using System.Windows.Interop;
using NLog;
using dalviNo.Helper;

namespace dalviNo.Extensions
{
	public static class WindowExtensions
	{
		#region Properties

		private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();

		#endregion

		public static void SetWindowState(this Window window, WindowState newState)
		{
			if (window != null)
			{
				// The main window is not minimized while DialogServiceExtensions counts an open
				// dialog; the call is logged and returns without activating.
				if (Application.Current?.MainWindow == window && newState == WindowState.Minimized && DialogServiceExtensions.IsDialogOpen)
				{
					m_logger.Error($"{nameof(WindowExtensions)}.{nameof(SetWindowState)}: Can't minimize main window because a dialog is open");
					return;
				}

				if (window.WindowState != newState)
				{
					if (newState == WindowState.Minimized || window.WindowState == WindowState.Minimized || newState == WindowState.Maximized || window.WindowState == WindowState.Maximized)
					{
						window.WindowState = newState;
					}
				}

				// Activation also happens when the window was already in the target state,
				// bringing a visible window forward.
				if (window.WindowState != WindowState.Minimized)
				{
					window.Activate();
				}
			}
		}

		public static void HideMinimizeAndMaximizeButtons(this Window window)
		{
			// The handle is IntPtr.Zero until the window's native window exists, so this only
			// takes effect after the window has been created.
			var windowHandle = new WindowInteropHelper(window).Handle;
			unchecked // Ignore integer overflow for WINDOWLONGPTR_FLAGS
			{
				// Reads the style as 32 bits, clears both box flags with a bitwise AND of their
				// complements, and writes the result back, leaving all other style bits intact.
				NativeMethods.SetWindowLongPtr(windowHandle, NativeMethods.WINDOWLONGPTR_FLAGS.STYLE, new System.IntPtr((long)((uint)NativeMethods.GetWindowLongPtr(windowHandle, NativeMethods.WINDOWLONGPTR_FLAGS.STYLE).ToInt64() & ~(uint)NativeMethods.WINDOWSTYLE.WS_MAXIMIZEBOX & ~(uint)NativeMethods.WINDOWSTYLE.WS_MINIMIZEBOX)));
			}
		}

		public static void DisableMinimizeButton(this Window window)
		{
			var windowHandle = new WindowInteropHelper(window).Handle;
			unchecked // Ignore integer overflow for WINDOWLONGPTR_FLAGS
			{
				NativeMethods.SetWindowLongPtr(windowHandle, NativeMethods.WINDOWLONGPTR_FLAGS.STYLE, new System.IntPtr((long)((uint)NativeMethods.GetWindowLongPtr(windowHandle, NativeMethods.WINDOWLONGPTR_FLAGS.STYLE).ToInt64() & ~(uint)NativeMethods.WINDOWSTYLE.WS_MINIMIZEBOX)));
			}
		}
	}
}
