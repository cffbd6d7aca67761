/*
 * The app's browser programs: those started with the app's profile folder in their command line,
 * read from WMI. Finds their main windows, tells whether one is visible, and asks them all to close
 * their windows, waiting up to five seconds in all for them to end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;

// Finds and closes the app's browser windows.
internal static class AppWindows
{
	private const string ProgramLines = "SELECT ProcessId, CommandLine FROM Win32_Process";
	private const string ProfileFolder = "login-profile";

	// The browser profile folder the app starts its browser with.
	public static string LoginProfileDir()
	{
		return Path.Combine(AppFolders.DataDir(), ProfileFolder);
	}

	// The running programs whose command line names the profile folder.
	public static List<int> ProgramsStartedWith(string profileDir)
	{
		var programs = new List<int>();
		using (var searcher = new ManagementObjectSearcher(ProgramLines))
		using (var found = searcher.Get())
		{
			foreach (ManagementObject program in found)
			{
				var commandLine = program["CommandLine"] as string;
				if (commandLine != null && commandLine.IndexOf(profileDir, StringComparison.OrdinalIgnoreCase) >= 0)
				{
					programs.Add(Convert.ToInt32(program["ProcessId"]));
				}
				program.Dispose();
			}
		}
		return programs;
	}

	// The program's main window, or nothing when it has none or has ended.
	public static IntPtr MainWindowOf(int id)
	{
		using (var program = StopApp.Open(id))
		{
			if (program == null)
			{
				return IntPtr.Zero;
			}
			try
			{
				return program.MainWindowHandle;
			}
			catch (InvalidOperationException)
			{
				// It ended after it was opened.
				return IntPtr.Zero;
			}
		}
	}

	// Whether one of the programs has a main window, which is only ever a visible one.
	public static bool HasVisibleWindow(string profileDir)
	{
		foreach (var id in ProgramsStartedWith(profileDir))
		{
			if (MainWindowOf(id) != IntPtr.Zero)
			{
				return true;
			}
		}
		return false;
	}

	// Asks each program to close its main window, then waits for those asked to end, at most five seconds in all.
	public static void CloseAll(string profileDir)
	{
		var asked = new HashSet<int>();
		foreach (var id in ProgramsStartedWith(profileDir))
		{
			using (var program = StopApp.Open(id))
			{
				try
				{
					if (program != null && program.CloseMainWindow())
					{
						asked.Add(id);
					}
				}
				catch (InvalidOperationException)
				{
					// It ended between being listed and being asked to close.
				}
			}
		}
		StopApp.WaitForEnd(asked);
	}
}
