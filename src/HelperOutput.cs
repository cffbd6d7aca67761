/*
 * Writes helper answers and errors as UTF-8 bytes straight to the standard output or error stream.
 */
using System;
using System.IO;
using System.Text;

// Lets the helper answer on its own console output.
internal static class HelperOutput
{
	// Writes the answer on the helper's console output.
	public static void Write(string answer)
	{
		WriteTo(Console.OpenStandardOutput(), answer);
	}

	// Writes the reason the helper gave up, on its error output.
	public static void WriteError(string reason)
	{
		WriteTo(Console.OpenStandardError(), reason);
	}

	// Writes the text to one of the helper's streams.
	private static void WriteTo(Stream stream, string text)
	{
		// No byte order mark is written, and the stream is flushed so the whole text is out before
		// the helper exits.
		var bytes = new UTF8Encoding(false).GetBytes(text);
		stream.Write(bytes, 0, bytes.Length);
		stream.Flush();
	}
}
