/*
 * After an upgrade has ended the app, renames the running-file note in the data folder to the
 * resume note so the next start can find it.
 */
using System;
using System.IO;

// Keeps the open file for the start that follows an update.
internal static class UpdateResume
{
	// The note in the data folder while a file is open.
	public const string RunningNote = ".running-file";
	// The note the helper leaves in its place, for the next start.
	public const string ResumeNote = ".resume-file";

	// Keeps the open file behind a note the next start can find, instead of forgetting it.
	public static void KeepForNextStart()
	{
		var data = AppFolders.DataDir();
		var note = Path.Combine(data, RunningNote);
		if (!File.Exists(note))
		{
			return;
		}
		var resume = Path.Combine(data, ResumeNote);
		try
		{
			// An older note is replaced.
			if (File.Exists(resume))
			{
				File.Delete(resume);
			}
			// File.Move fails when the destination exists, hence the delete above. A failure is
			// only reported on the error output, and the caller carries on as if it had succeeded.
			File.Move(note, resume);
		}
		catch (IOException problem)
		{
			HelperOutput.WriteError(NotKept(problem));
		}
		catch (UnauthorizedAccessException problem)
		{
			HelperOutput.WriteError(NotKept(problem));
		}
	}

	// The reason answered once the open file could not be kept for the start after the update.
	private static string NotKept(Exception error)
	{
		return "The open file could not be kept for the start after the update: " + error.Message;
	}
}
