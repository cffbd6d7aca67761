/*
 * Reads a client port, a server IPv4 address and port, and a server process id from environment
 * variables. It finds the process holding the loopback end of that connection in the IPv4 TCP
 * table, then writes both owners' security identifiers as client|server. If no connection matches,
 * the client side is empty. Failed owner lookups give empty text, while a failure to read the
 * table throws.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

// Says who owns the programs at both ends of a local connection.
internal static class WindowOwner
{
	public const string Mode = "--window-owner";
	private const string ClientPortVariable = "GP_CLIENT_PORT";
	private const string ServerAddressVariable = "GP_SERVER_ADDRESS";
	private const string ServerPortVariable = "GP_SERVER_PORT";
	private const string ServerPidVariable = "GP_SERVER_PID";
	private const string Loopback = "127.0.0.1";
	private const int AF_INET = 2;
	private const int TCP_TABLE_OWNER_PID_ALL = 5;
	private const uint NO_ERROR = 0;
	private const uint ERROR_INSUFFICIENT_BUFFER = 122;
	private const int MaxPort = 65535;
	private const int TableReadTries = 4;

	// The security identifier of the connection's program, a "|", then that of the program serving it.
	public static int Run()
	{
		int clientPort;
		int serverPort;
		if (!TryPort(ClientPortVariable, out clientPort) || !TryPort(ServerPortVariable, out serverPort))
		{
			return HelperExit.BadArguments;
		}

		int serverPid;
		// The process id must be positive, and any int up to int.MaxValue is allowed.
		if (!TryNumber(ServerPidVariable, int.MaxValue, out serverPid))
		{
			return HelperExit.BadArguments;
		}

		IPAddress serverAddress;
		var addressText = Environment.GetEnvironmentVariable(ServerAddressVariable) ?? "";
		// Only an IPv4 address is accepted, since only the IPv4 table is read.
		if (!IPAddress.TryParse(addressText, out serverAddress) || serverAddress.AddressFamily != AddressFamily.InterNetwork)
		{
			return HelperExit.BadArguments;
		}

		// The connecting side is on the loopback address.
		var clientPid = ProgramHolding(IPAddress.Parse(Loopback), clientPort, serverAddress, serverPort);
		var clientOwner = clientPid > 0 ? OwnerSidOf(clientPid) : "";
		var serverOwner = OwnerSidOf(serverPid);
		HelperOutput.Write(clientOwner + "|" + serverOwner);
		return HelperExit.Done;
	}

	// Whether the text is a number from one to the largest port number.
	private static bool TryPort(string variable, out int port)
	{
		return TryNumber(variable, MaxPort, out port);
	}

	// Whether the text is a whole number from one to the largest value allowed, with no sign or any other character with it.
	private static bool TryNumber(string variable, int max, out int number)
	{
		var text = Environment.GetEnvironmentVariable(variable) ?? "";
		// NumberStyles.None rejects signs, spaces and separators, so "80" passes while "+80", "
		// 80" and "8,080" fail; zero is out of range.
		return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out number) &&
			number >= 1 && number <= max;
	}

	// The program whose connection has those two endpoints, or zero when there is none.
	private static int ProgramHolding(IPAddress local, int localPort, IPAddress remote, int remotePort)
	{
		var localAddress = AddressBits(local);
		var remoteAddress = AddressBits(remote);
		foreach (var row in TcpRows())
		{
			if (row.localAddr == localAddress &&
				row.remoteAddr == remoteAddress &&
				PortOf(row.localPort) == localPort &&
				PortOf(row.remotePort) == remotePort)
			{
				// The first matching row wins, and its owning process id is the answer.
				return (int)row.owningPid;
			}
		}
		return 0;
	}

	// An address as it sits in a row of the table, which keeps its four bytes in the order they have on the network.
	private static uint AddressBits(IPAddress address)
	{
		return BitConverter.ToUInt32(address.GetAddressBytes(), 0);
	}

	// A port as it sits in a row of the table, which keeps its two bytes the other way from the machine's own order.
	private static int PortOf(uint networkOrder)
	{
		// Only the low two bytes count, and they are swapped: port 8080 is 0x1F90, the table holds
		// it as 0x901F, and swapping gives 0x1F90 back.
		return (int)((networkOrder & 0xFF) << 8 | (networkOrder >> 8) & 0xFF);
	}

	// The TCP connections this machine has, read again if the table has grown since its size was asked for.
	private static TcpRow[] TcpRows()
	{
		var size = 0;
		for (var attempt = 0; attempt < TableReadTries; attempt++)
		{
			// The first call passes no buffer so that the API writes the size needed. If
			// connections appear before the second call, it reports the buffer as too small and
			// the loop asks again, for up to four rounds.
			GetExtendedTcpTable(IntPtr.Zero, ref size, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);
			var table = Marshal.AllocHGlobal(size);
			try
			{
				var result = GetExtendedTcpTable(table, ref size, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0);
				if (result == ERROR_INSUFFICIENT_BUFFER)
				{
					continue;
				}
				if (result != NO_ERROR)
				{
					throw new InvalidOperationException("GetExtendedTcpTable failed with " + result);
				}
				// The buffer holds a 32-bit row count followed by rows of six 32-bit fields, 24
				// bytes each, in the same order as TcpRow's fields.
				var count = Marshal.ReadInt32(table);
				var rows = new TcpRow[count];
				var row = IntPtr.Add(table, 4);
				var rowSize = Marshal.SizeOf(typeof(TcpRow));
				for (var index = 0; index < count; index++)
				{
					rows[index] = (TcpRow)Marshal.PtrToStructure(row, typeof(TcpRow));
					row = IntPtr.Add(row, rowSize);
				}
				return rows;
			}
			finally
			{
				// The buffer is freed on every path, including the retry's continue and the thrown
				// error.
				Marshal.FreeHGlobal(table);
			}
		}
		throw new InvalidOperationException("The table of connections kept growing while it was read");
	}

	// A program's security identifier, an empty text when it cannot be read.
	// Reading the owner directly comes first; the query is the fallback when that is refused.
	private static string OwnerSidOf(int processId)
	{
		var sid = ProcessOwner.SidOf(processId);
		if (sid.Length > 0)
		{
			return sid;
		}
		return WmiOwner.SidOf(processId);
	}

	[DllImport("iphlpapi.dll", SetLastError = true)]
	private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool sorted, int ipVersion, int tableClass, uint reserved);

	// A connection in the table, with its addresses and ports as the table keeps them.
	private struct TcpRow
	{
		public uint state;
		public uint localAddr;
		public uint localPort;
		public uint remoteAddr;
		public uint remotePort;
		public uint owningPid;
	}
}
