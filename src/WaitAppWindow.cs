/*
 * Polls every 200 ms until a browser process for the profile folder has a visible window, and
 * writes "shown" when one does. A time-out also returns Done, only with nothing written.
 */
using System;
using System.Diagnostics;
using System.Threading;

// Waits until the app's browser window is visible.
internal static class WaitAppWindow
{
	public const string Mode = "--wait-app-window";
	private const string ProfileDirVariable = "GP_PROFILE_DIR";
	private const string LimitVariable = "GP_WAIT_LIMIT_MS";
	private const int LookEveryMs = 200;
	private const string Shown = "shown";

	// Waits until one of the app's own browser programs has a visible window, or until the limit passes.
	public static int Run()
	{
		var profileDir = Environment.GetEnvironmentVariable(ProfileDirVariable) ?? "";
		if (profileDir.Length == 0)
		{
			return HelperExit.BadArguments;
		}
		int limitMs;
		if (!int.TryParse(Environment.GetEnvironmentVariable(LimitVariable), out limitMs) || limitMs <= 0)
		{
			return HelperExit.BadArguments;
		}

		var clock = Stopwatch.StartNew();
		while (true)
		{
			if (AppWindows.HasVisibleWindow(profileDir))
			{
				HelperOutput.Write(Shown);
				return HelperExit.Done;
			}
			var remainingMs = limitMs - clock.ElapsedMilliseconds;
			if (remainingMs <= 0)
			{
				return HelperExit.Done;
			}
			// The last sleep is cut to what remains: with a 500 ms limit, checks run near 0, 200,
			// 400 and 500 ms.
			Thread.Sleep((int)Math.Min(LookEveryMs, remainingMs));
		}
	}
}
