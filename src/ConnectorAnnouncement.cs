/*
 * The app's connector announces itself with a note in the data folder whose first line is the id
 * of the program that wrote it. Once that program has ended, or the line names none, the note is
 * stale and is removed; a note that cannot be removed is reported on the error output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

// The note that tells the app a connector is running.
internal static class ConnectorAnnouncement
{
	// The note in the data folder while a connector runs.
	public const string Note = ".connector";

	// Removes the note when the program that wrote it was ended, is gone, or is not named.
	public static void RemoveIfStale(HashSet<int> ended)
	{
		var note = Path.Combine(AppFolders.DataDir(), Note);
		if (!File.Exists(note))
		{
			return;
		}
		try
		{
			if (IsStale(File.ReadAllLines(note), ended))
			{
				File.Delete(note);
			}
		}
		catch (IOException problem)
		{
			HelperOutput.WriteError(NotRemoved(problem));
		}
		catch (UnauthorizedAccessException problem)
		{
			HelperOutput.WriteError(NotRemoved(problem));
		}
	}

	// Whether the first line names no program, one that was ended, or one that no longer runs.
	private static bool IsStale(string[] lines, HashSet<int> ended)
	{
		int writer;
		if (lines.Length == 0 || !int.TryParse(lines[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out writer) ||
			ended.Contains(writer))
		{
			return true;
		}
		using (var program = StopApp.Open(writer))
		{
			return program == null;
		}
	}

	// The reason answered once a stale note could not be removed.
	private static string NotRemoved(Exception error)
	{
		return "The connector's stale note could not be removed: " + error.Message;
	}
}
