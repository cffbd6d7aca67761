/*
 * The folders the app keeps its files in, for the user who runs it.
 */
using System;
using System.IO;

// Where the app keeps its data.
internal static class AppFolders
{
	private const string AppName = "GanttPulse";

	// The folder the app keeps its data and notes in.
	public static string DataDir()
	{
		return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName);
	}
}
