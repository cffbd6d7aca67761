// The exit codes of the helper.
internal static class HelperExit
{
	// Nothing went wrong.
	public const int Done = 0;
	// The helper could not do its part.
	public const int Failed = 1;
	// The command line was missing something or had something wrong.
	public const int BadArguments = 2;
	// The person answering didn't want to do it.
	public const int Cancelled = 4;
	// Some of the app's programs are still running.
	public const int StillRunning = 5;
}
