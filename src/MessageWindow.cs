/*
 * Reads a title and text from environment variables and shows an information message box over an
 * owner window from Foreground.ShowOwner, which is disposed once the box closes.
 */
using System;
using System.Windows.Forms;

// Shows a short message with an OK button, and waits until the button is pressed or the window is closed.
internal static class MessageWindow
{
	public const string Mode = "--message";
	private const string TitleVariable = "GP_MESSAGE_TITLE";
	private const string TextVariable = "GP_MESSAGE_TEXT";
	private const string DefaultTitle = "GanttPulse";

	// Shows the message over an owner window of its own.
	public static int Run()
	{
		// Only a missing variable gets the default; an empty one is used as it is.
		var title = Environment.GetEnvironmentVariable(TitleVariable) ?? DefaultTitle;
		var text = Environment.GetEnvironmentVariable(TextVariable) ?? "";
		using (var owner = Foreground.ShowOwner(title))
		{
			MessageBox.Show(owner, text, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
		}
		return HelperExit.Done;
	}
}
