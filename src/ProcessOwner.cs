/*
 * Opens the process with limited query access, opens its token for query, reads its TokenUser
 * information and converts the owner's SID to text. Any failure along the way gives empty text.
 */
using System;
using System.Runtime.InteropServices;

// Reads a program's owner from its access token.
internal static class ProcessOwner
{
	// The access rights and the token information class used to read the owner.
	private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
	private const uint TOKEN_QUERY = 0x0008;
	private const int TokenUser = 1;

	// The security identifier of the owner, or an empty text.
	public static string SidOf(int processId)
	{
		var process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
		if (process == IntPtr.Zero)
		{
			return "";
		}
		var token = IntPtr.Zero;
		try
		{
			return OpenProcessToken(process, TOKEN_QUERY, out token) ? UserOf(token) : "";
		}
		finally
		{
			// The token handle is closed only when OpenProcessToken set it, while the process
			// handle is always closed.
			if (token != IntPtr.Zero)
			{
				CloseHandle(token);
			}
			CloseHandle(process);
		}
	}

	// The token user's security identifier in its text form.
	private static string UserOf(IntPtr token)
	{
		int length;
		// This first call passes no buffer and only reports the size needed; a size of zero or
		// less means nothing can be read.
		GetTokenInformation(token, TokenUser, IntPtr.Zero, 0, out length);
		if (length <= 0)
		{
			return "";
		}
		var block = Marshal.AllocHGlobal(length);
		try
		{
			if (!GetTokenInformation(token, TokenUser, block, length, out length))
			{
				return "";
			}
			// The block starts with the pointer to the security identifier.
			IntPtr text;
			// The system allocates the converted text, which is released with LocalFree. The
			// conversion happens while block still holds the SID the pointer points into.
			if (!ConvertSidToStringSid(Marshal.ReadIntPtr(block), out text))
			{
				return "";
			}
			try
			{
				return Marshal.PtrToStringUni(text) ?? "";
			}
			finally
			{
				LocalFree(text);
			}
		}
		finally
		{
			Marshal.FreeHGlobal(block);
		}
	}

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern IntPtr OpenProcess(uint access, bool inheritHandle, int processId);

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern bool CloseHandle(IntPtr handle);

	[DllImport("advapi32.dll", SetLastError = true)]
	private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

	[DllImport("advapi32.dll", SetLastError = true)]
	private static extern bool GetTokenInformation(IntPtr token, int informationClass, IntPtr information, int length, out int returnedLength);

	[DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern bool ConvertSidToStringSid(IntPtr sid, out IntPtr text);

	[DllImport("kernel32.dll")]
	private static extern IntPtr LocalFree(IntPtr memory);
}
