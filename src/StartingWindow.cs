/*
 * Shows a fixed-size dialog with centred text while the app starts, taking its text, time limit
 * and tray process id from environment variables. A WinForms timer starts once the window is shown
 * and raised. Every half second it closes the window if the limit has passed or the tray process
 * is gone, and closing ends Application.Run. RaiseRun lets a second copy of this program find such
 * a window by its title and bring it forward.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

// The window shown while the app is starting.
// It closes itself once its time limit passes or the tray program has stopped.
internal static class StartingWindow
{
	public const string Mode = "--starting-window";
	public const string RaiseMode = "--raise-starting-window";
	private const string Title = "GanttPulse is starting";
	private const string TextVariable = "GP_STARTING_TEXT";
	private const string LimitVariable = "GP_STARTING_LIMIT_MS";
	private const string TrayVariable = "GP_TRAY_PID";
	/// <summary>
	/// 180000 ms, three minutes, used when the limit variable is missing or invalid.
	/// </summary>
	private const int DefaultLimitMs = 180000;
	private const int CheckEveryMs = 500;
	private const int WidthPx = 380;
	private const int HeightPx = 120;
	private const float FontSize = 11.0f;
	private const string Raised = "raised";

	// Shows the window until its time is up, or until the tray program stops.
	public static int Run()
	{
		var text = Environment.GetEnvironmentVariable(TextVariable) ?? Title;
		var limitMs = NumberIn(LimitVariable, DefaultLimitMs);
		// An unset tray id becomes zero, which IsRunning treats as running, so only the time limit
		// can then close the window.
		var trayId = NumberIn(TrayVariable, 0);

		using (var window = Build(text))
		{
			// The limit counts from just before the message loop starts, not from the first tick.
			var shownAt = DateTime.UtcNow;
			var check = new Timer();
			check.Interval = CheckEveryMs;
			check.Tick += delegate
			{
				if ((DateTime.UtcNow - shownAt).TotalMilliseconds >= limitMs || !IsRunning(trayId))
				{
					window.Close();
				}
			};
			window.Shown += delegate
			{
				Foreground.Raise(window.Handle);
				check.Start();
			};
			Application.Run(window);
		}
		return HelperExit.Done;
	}

	// Raises the starting window of another running copy of this program, and says so.
	public static int RaiseRun()
	{
		var me = Process.GetCurrentProcess().Id;
		// Other copies are found by this executable's file name and recognised by the exact
		// starting title; only the first match is raised, and nothing is written when there is
		// none.
		var apps = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Application.ExecutablePath));
		try
		{
			foreach (var app in apps)
			{
				if (app.Id == me || app.MainWindowHandle == IntPtr.Zero || app.MainWindowTitle != Title)
				{
					continue;
				}
				Foreground.Raise(app.MainWindowHandle);
				HelperOutput.Write(Raised);
				break;
			}
		}
		finally
		{
			foreach (var app in apps)
			{
				app.Dispose();
			}
		}
		return HelperExit.Done;
	}

	// The window with its text, with no buttons, because there is nothing to answer.
	private static Form Build(string text)
	{
		var window = new Form();
		window.Text = Title;
		window.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
		window.FormBorderStyle = FormBorderStyle.FixedDialog;
		window.MaximizeBox = false;
		window.StartPosition = FormStartPosition.CenterScreen;
		window.ClientSize = new Size(WidthPx, HeightPx);

		var label = new Label();
		label.Text = text;
		label.Dock = DockStyle.Fill;
		label.TextAlign = ContentAlignment.MiddleCenter;
		label.Font = new Font(SystemFonts.MessageBoxFont.FontFamily, FontSize);
		window.Controls.Add(label);
		return window;
	}

	// The number in a variable, or the fallback when it is missing or not a positive number.
	private static int NumberIn(string variable, int fallback)
	{
		int number;
		// Non-numeric, zero and negative values all give the fallback, e.g. "-5" or "abc" for the
		// limit both yield 180000.
		if (!int.TryParse(Environment.GetEnvironmentVariable(variable), out number) || number <= 0)
		{
			return fallback;
		}
		return number;
	}

	// Whether the process is still running; zero means no tray, which counts as running.
	private static bool IsRunning(int id)
	{
		if (id == 0)
		{
			return true;
		}
		try
		{
			using (var process = Process.GetProcessById(id))
			{
				return !process.HasExited;
			}
		}
		catch (ArgumentException)
		{
			// GetProcessById throws ArgumentException when no process has the id, which counts as
			// stopped.
			return false;
		}
		catch (InvalidOperationException)
		{
			return false;
		}
	}
}
