/*
 * Brings a window, of this program or another, to the front, restoring it first when it is
 * minimised, and makes an owner window of the helper's own for a message box to stand over.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// Puts windows in front of the others.
internal static class Foreground
{
	private const int SW_RESTORE = 9;

	// Brings the window to the front, restoring it when it is minimised.
	public static void Raise(IntPtr window)
	{
		if (IsIconic(window))
		{
			ShowWindow(window, SW_RESTORE);
		}
		SetForegroundWindow(window);
	}

	// An owner window with the title, shown in the taskbar at the centre of the screen and raised; the caller disposes it.
	public static Form ShowOwner(string title)
	{
		var owner = new Form();
		owner.Text = title;
		owner.ShowInTaskbar = true;
		owner.StartPosition = FormStartPosition.CenterScreen;
		owner.Show();
		Raise(owner.Handle);
		return owner;
	}

	[DllImport("user32.dll")]
	private static extern bool IsIconic(IntPtr window);

	[DllImport("user32.dll")]
	private static extern bool ShowWindow(IntPtr window, int command);

	[DllImport("user32.dll")]
	private static extern bool SetForegroundWindow(IntPtr window);
}
