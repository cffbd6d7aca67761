/*
 * Looks up the process as a Win32_Process object and calls its GetOwnerSid method, returning empty
 * text on WMI or access errors.
 */
using System;
using System.Globalization;
using System.Management;

// Reads a program's owner by asking WMI.
internal static class WmiOwner
{
	// The program's security identifier, or an empty text.
	public static string SidOf(int processId)
	{
		try
		{
			using (var found = new ManagementObject("Win32_Process.Handle=\"" + processId.ToString(CultureInfo.InvariantCulture) + "\""))
			using (var result = found.InvokeMethod("GetOwnerSid", null, null))
			{
				// A missing result or Sid value also gives empty text.
				var sid = result == null ? null : result["Sid"] as string;
				return sid ?? "";
			}
		}
		catch (ManagementException)
		{
			return "";
		}
		catch (UnauthorizedAccessException)
		{
			return "";
		}
	}
}
