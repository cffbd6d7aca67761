/*
 * The helper's entry point: picks the mode by the first argument, compared with each class's Mode
 * constant, and returns that mode's exit code. No mode, or one it does not know, gives
 * BadArguments; an exception out of a mode is written on the error output and gives Failed.
 */
using System;

// Does for the app what only Windows can do, one mode per run.
internal static class Helper
{
	// Runs the mode the first argument names.
	[STAThread]
	private static int Main(string[] args)
	{
		if (args.Length == 0)
		{
			return HelperExit.BadArguments;
		}
		try
		{
			return Run(args);
		}
		catch (Exception problem)
		{
			HelperOutput.WriteError(problem.Message);
			return HelperExit.Failed;
		}
	}

	// The mode's own answer, or BadArguments when the first argument is no mode.
	private static int Run(string[] args)
	{
		var mode = args[0];
		var second = args.Length > 1 ? args[1] : null;
		switch (mode)
		{
			case StopApp.Mode:
				return StopApp.Run(second, args.Length > 2 && args[2] == "--upgrade");
			case HardwareIds.Mode:
				return second == null ? HardwareIds.RunAll() : HardwareIds.RunOne(second);
			case MessageWindow.Mode:
				return MessageWindow.Run();
			case RaiseWindow.Mode:
				return RaiseWindow.Run();
			case StartingWindow.Mode:
				return StartingWindow.Run();
			case StartingWindow.RaiseMode:
				return StartingWindow.RaiseRun();
			case WaitAppWindow.Mode:
				return WaitAppWindow.Run();
			case WindowOwner.Mode:
				return WindowOwner.Run();
			default:
				return HelperExit.BadArguments;
		}
	}
}
