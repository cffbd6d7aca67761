/*
 * Gathers network adapter, disk and machine identifiers from WMI and the registry, and writes them
 * on standard output as CRLF-separated text. Each part is a Source delegate that returns lines.
 * Adapters and disks come as quoted comma-separated rows under a header, and machine ids as bare
 * values. RunAll wraps every part in AppendSection, which turns a part's exception into one error
 * line so the other parts still appear. RunOne writes a single part with no marker.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Text;

// Collects the machine's hardware ids as one string.
internal static class HardwareIds
{
	public const string Mode = "--hardware-ids";
	private const string AdaptersSource = "adapters";
	private const string DisksSource = "disks";
	private const string MachineIdsSource = "machine-ids";
	private const string AdaptersSection = "### ADAPTERS";
	private const string DisksSection = "### DISKS";
	private const string MachineIdsSection = "### MACHINEIDS";
	/// <summary>
	/// Starts the single line that takes the place of a part's rows when reading that part throws,
	/// followed by a space and the exception message.
	/// </summary>
	private const string ErrorMarker = "#GP-ERR#";
	private const string NewLine = "\r\n";
	/// <summary>
	/// Adapters live in the StandardCimv2 namespace, so their searcher gets an explicit scope,
	/// while the disk and product queries use the searcher's default scope.
	/// </summary>
	private const string AdapterNamespace = @"\\.\ROOT\StandardCimv2";
	private const string AdapterQuery = "SELECT * FROM MSFT_NetAdapter";
	private const string AdapterHeader = "\"MacAddress\",\"Name\"";
	private const string DiskQuery = "SELECT * FROM Win32_DiskDrive";
	private const string DiskHeader = "\"SerialNumber\",\"Model\"";
	private const string MachineGuidKey = @"SOFTWARE\Microsoft\Cryptography";
	private const string MachineGuidValue = "MachineGuid";
	private const string ProductQuery = "SELECT * FROM Win32_ComputerSystemProduct";

	// Writes all three parts, each with its marker line, in the order the parts are written.
	public static int RunAll()
	{
		// All parts are gathered into one buffer and written in a single call, so nothing is
		// written until every part has been read or has failed.
		var output = new StringBuilder();
		AppendSection(output, AdaptersSection, AdapterLines);
		AppendSection(output, DisksSection, DiskLines);
		AppendSection(output, MachineIdsSection, MachineIdLines);
		HelperOutput.Write(output.ToString());
		return HelperExit.Done;
	}

	// Writes just the one part the source names.
	public static int RunOne(string source)
	{
		// Only the three exact source names are accepted, compared case-sensitively; anything
		// else, null included, returns BadArguments before anything is written.
		Source getLines;
		if (source == AdaptersSource)
		{
			getLines = AdapterLines;
		}
		else if (source == DisksSource)
		{
			getLines = DiskLines;
		}
		else if (source == MachineIdsSource)
		{
			getLines = MachineIdLines;
		}
		else
		{
			return HelperExit.BadArguments;
		}

		// Unlike AppendSection there is no marker line and no catch, so an exception from the part
		// leaves this method and nothing is written.
		var output = new StringBuilder();
		foreach (var line in getLines())
		{
			output.Append(line).Append(NewLine);
		}
		HelperOutput.Write(output.ToString());
		return HelperExit.Done;
	}

	// Writes the marker line, then the part's lines.
	// A part that cannot be read writes one error line instead; the other parts are still written.
	private static void AppendSection(StringBuilder output, string marker, Source source)
	{
		// The marker goes first so that a part which throws still shows its marker above the error
		// line.
		output.Append(marker).Append(NewLine);
		List<string> lines;
		try
		{
			lines = source();
		}
		catch (Exception caught)
		{
			lines = new List<string>();
			// Carriage returns and line feeds in the message become spaces, which keeps the error
			// on one line.
			lines.Add(ErrorMarker + " " + caught.Message.Replace("\r", " ").Replace("\n", " "));
		}
		foreach (var line in lines)
		{
			output.Append(line).Append(NewLine);
		}
	}

	// The network adapters, their quoted media access control address and their name.
	private static List<string> AdapterLines()
	{
		var lines = new List<string>();
		using (var searcher = new ManagementObjectSearcher(new ManagementScope(AdapterNamespace), new ObjectQuery(AdapterQuery)))
		using (var found = searcher.Get())
		{
			foreach (ManagementObject adapter in found)
			{
				// A missing NetworkAddresses or Name ends up as an empty field, e.g. an adapter
				// with no address gives the row ,"Ethernet".
				lines.Add(CsvRow(MacAddressOf(adapter["NetworkAddresses"] as string[]), adapter["Name"] as string));
				adapter.Dispose();
			}
		}
		return WithHeader(AdapterHeader, lines);
	}

	// The first network address with a dash between each pair of characters; empty when there is none.
	private static string MacAddressOf(string[] networkAddresses)
	{
		if (networkAddresses == null || networkAddresses.Length < 1 || networkAddresses[0] == null)
		{
			return "";
		}

		// Characters are taken two at a time, with a dash only between pairs: "001A2B3C4D5E"
		// becomes "00-1A-2B-3C-4D-5E", and an odd length such as "ABC" becomes "AB-C".
		var digits = networkAddresses[0];
		var mac = new StringBuilder();
		var index = 0;
		while (index < digits.Length)
		{
			mac.Append(digits[index++]);
			if (index == digits.Length)
			{
				break;
			}
			mac.Append(digits[index++]);
			if (index < digits.Length)
			{
				mac.Append('-');
			}
		}
		return mac.ToString();
	}

	// The hard drives, their quoted serial number and their model name.
	private static List<string> DiskLines()
	{
		var lines = new List<string>();
		using (var searcher = new ManagementObjectSearcher(DiskQuery))
		using (var found = searcher.Get())
		{
			foreach (ManagementObject drive in found)
			{
				lines.Add(CsvRow(drive["SerialNumber"] as string, drive["Model"] as string));
				drive.Dispose();
			}
		}
		return WithHeader(DiskHeader, lines);
	}

	// The machine's MachineGuid, then the computer system product's unique ids.
	private static List<string> MachineIdLines()
	{
		var lines = new List<string>();
		// The MachineGuid comes first; if it throws, no product ids are read, and in RunAll the
		// whole part becomes the error line.
		lines.Add(MachineGuid());
		using (var searcher = new ManagementObjectSearcher(ProductQuery))
		using (var found = searcher.Get())
		{
			foreach (ManagementObject system in found)
			{
				var uuid = system["UUID"] as string;
				if (uuid != null)
				{
					lines.Add(uuid);
				}
				system.Dispose();
			}
		}
		return lines;
	}

	// The MachineGuid from the registry.
	private static string MachineGuid()
	{
		// The 64-bit registry view is opened explicitly, so a 32-bit process reads the same key a
		// 64-bit one would.
		using (var machine = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
		using (var cryptography = machine.OpenSubKey(MachineGuidKey))
		{
			var value = cryptography == null ? null : cryptography.GetValue(MachineGuidValue);
			if (value == null)
			{
				throw new InvalidOperationException(@"No MachineGuid under HKLM\SOFTWARE\Microsoft\Cryptography");
			}
			return Convert.ToString(value);
		}
	}

	// The header followed by the rows; no rows at all means no header either.
	private static List<string> WithHeader(string header, List<string> rows)
	{
		// The rows list itself is changed and returned, so an empty part yields no lines at all,
		// not a lone header.
		if (rows.Count > 0)
		{
			rows.Insert(0, header);
		}
		return rows;
	}

	// As two quoted values separated by a comma.
	private static string CsvRow(string first, string second)
	{
		return CsvValue(first) + "," + CsvValue(second);
	}

	// One value in double quotation marks, with each double quotation mark doubled.
	private static string CsvValue(string value)
	{
		// A null value gives an empty, unquoted field; a value a"b becomes "a""b".
		if (value == null)
		{
			return "";
		}
		return "\"" + value.Replace("\"", "\"\"") + "\"";
	}

	private delegate List<string> Source();
}
