/*
 * Raises the first browser process for the profile folder that has a main window and writes
 * "raised". Nothing is written when none has one, and Done is returned either way.
 */
using System;

// Brings a running app's window to the front.
internal static class RaiseWindow
{
	public const string Mode = "--raise-window";
	private const string ProfileDirVariable = "GP_PROFILE_DIR";
	private const string Raised = "raised";

	// Looks through the app's own browser programs and raises the first one that has a window, and says so.
	public static int Run()
	{
		// An empty variable counts as missing.
		var profileDir = Environment.GetEnvironmentVariable(ProfileDirVariable) ?? "";
		if (profileDir.Length == 0)
		{
			return HelperExit.BadArguments;
		}
		foreach (var id in AppWindows.ProgramsStartedWith(profileDir))
		{
			var window = AppWindows.MainWindowOf(id);
			if (window == IntPtr.Zero)
			{
				continue;
			}
			Foreground.Raise(window);
			HelperOutput.Write(Raised);
			break;
		}
		return HelperExit.Done;
	}
}
