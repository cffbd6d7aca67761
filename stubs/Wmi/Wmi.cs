/*
 * A stand-in for WMI (System.Management), which Windows gives and Mono only declares: the members
 * the helper calls, answering its queries from what this Linux machine has in /proc and /sys, with
 * the property types WMI gives. Win32_Process, Win32_DiskDrive and Win32_ComputerSystemProduct are
 * served in root\cimv2, MSFT_NetAdapter in root\StandardCimv2; any other class throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace System.Management
{
	// A WMI namespace, such as \\.\ROOT\StandardCimv2.
	public class ManagementScope
	{
		internal readonly string Namespace;

		public ManagementScope(string path)
		{
			Namespace = path.Substring(path.LastIndexOf('\\') + 1).ToLowerInvariant();
		}
	}

	// A query in WMI's query language: SELECT properties FROM class.
	public class ObjectQuery
	{
		internal readonly string Text;

		public ObjectQuery(string query)
		{
			Text = query;
		}
	}

	// How a method is called; nothing of it is read here.
	public class InvokeMethodOptions
	{
	}

	// What WMI throws for a class, object or method it does not have.
	public class ManagementException : SystemException
	{
		public ManagementException(string message) : base(message)
		{
		}
	}

	// Runs a query and gives the objects that answer it.
	public class ManagementObjectSearcher : IDisposable
	{
		private readonly string scope;
		private readonly string query;

		public ManagementObjectSearcher(string query) : this(new ManagementScope(@"\\.\root\cimv2"), new ObjectQuery(query))
		{
		}

		public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
		{
			this.scope = scope.Namespace;
			this.query = query.Text;
		}

		// The objects of the class the query names, with only the properties it selects.
		public ManagementObjectCollection Get()
		{
			var words = query.Split(new[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			var from = Array.FindIndex(words, word => word.Equals("FROM", StringComparison.OrdinalIgnoreCase));
			if (from < 2 || from != words.Length - 2 || !words[0].Equals("SELECT", StringComparison.OrdinalIgnoreCase))
			{
				throw new ManagementException("Invalid query");
			}
			var selected = words.Skip(1).Take(from - 1).ToArray();
			var objects = Machine.Objects(scope, words[from + 1]);
			return new ManagementObjectCollection(objects.Select(found => found.Only(selected)).ToList());
		}

		public void Dispose()
		{
		}
	}

	// The answer to a query.
	public class ManagementObjectCollection : IEnumerable, IDisposable
	{
		private readonly List<ManagementObject> objects;

		internal ManagementObjectCollection(List<ManagementObject> objects)
		{
			this.objects = objects;
		}

		public IEnumerator GetEnumerator()
		{
			return objects.GetEnumerator();
		}

		public void Dispose()
		{
		}
	}

	// An object's properties by name.
	public class ManagementBaseObject : IDisposable
	{
		internal readonly Dictionary<string, object> Properties;

		internal ManagementBaseObject(Dictionary<string, object> properties)
		{
			Properties = new Dictionary<string, object>(properties, StringComparer.OrdinalIgnoreCase);
		}

		public object this[string name]
		{
			get
			{
				object value;
				if (!Properties.TryGetValue(name, out value))
				{
					throw new ManagementException("Not found");
				}
				return value;
			}
		}

		public void Dispose()
		{
		}
	}

	// An object of a class; from a path such as Win32_Process.Handle="42" it is bound to that process.
	public class ManagementObject : ManagementBaseObject
	{
		internal ManagementObject(Dictionary<string, object> properties) : base(properties)
		{
		}

		public ManagementObject(string path) : base(new Dictionary<string, object>())
		{
			var key = path.Split(new[] { '.', '=', '"' }, StringSplitOptions.RemoveEmptyEntries);
			if (key.Length == 3 && key[0] == "Win32_Process" && key[1] == "Handle")
			{
				Properties["Handle"] = key[2];
			}
		}

		// The same object with only the selected properties; * keeps them all.
		internal ManagementObject Only(string[] selected)
		{
			if (selected.Length == 1 && selected[0] == "*")
			{
				return this;
			}
			return new ManagementObject(selected.ToDictionary(name => name, name => this[name]));
		}

		// Win32_Process's GetOwnerSid: Sid, the process owner in the form used for Unix users.
		public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
		{
			object handle;
			if (methodName != "GetOwnerSid" || !Properties.TryGetValue("Handle", out handle))
			{
				throw new ManagementException("Invalid method");
			}
			var uid = Machine.Read("/proc/" + handle + "/status", null)?.Split('\n')
				.FirstOrDefault(line => line.StartsWith("Uid:", StringComparison.Ordinal));
			if (uid == null)
			{
				throw new ManagementException("Not found");
			}
			return new ManagementBaseObject(new Dictionary<string, object>
			{
				{ "ReturnValue", 0u },
				{ "Sid", "S-1-22-1-" + uid.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries)[2] },
			});
		}
	}

	// Reads and writes WMI's DMTF date and time: yyyyMMddHHmmss.ffffff and the minutes from UTC.
	public static class ManagementDateTimeConverter
	{
		// The local time the DMTF text names.
		public static DateTime ToDateTime(string dmtfDate)
		{
			DateTime written;
			int offset;
			if (dmtfDate == null || dmtfDate.Length != 25 ||
				!DateTime.TryParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture, DateTimeStyles.None, out written) ||
				!int.TryParse(dmtfDate.Substring(21), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out offset))
			{
				throw new ArgumentOutOfRangeException("dmtfDate");
			}
			return DateTime.SpecifyKind(written.AddMinutes(-offset), DateTimeKind.Utc).ToLocalTime();
		}

		internal static string ToDmtfDateTime(DateTime date)
		{
			var local = date.ToLocalTime();
			var offset = (int)TimeZoneInfo.Local.GetUtcOffset(local).TotalMinutes;
			return local.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) +
				(offset < 0 ? "-" : "+") + Math.Abs(offset).ToString("000", CultureInfo.InvariantCulture);
		}
	}

	// The classes served, read from this machine.
	internal static class Machine
	{
		private const int _SC_CLK_TCK = 2;

		// Every object of the class in the namespace.
		internal static IEnumerable<ManagementObject> Objects(string scope, string className)
		{
			if (scope == "cimv2" && className.Equals("Win32_Process", StringComparison.OrdinalIgnoreCase))
			{
				return Processes();
			}
			if (scope == "cimv2" && className.Equals("Win32_DiskDrive", StringComparison.OrdinalIgnoreCase))
			{
				return Disks();
			}
			if (scope == "cimv2" && className.Equals("Win32_ComputerSystemProduct", StringComparison.OrdinalIgnoreCase))
			{
				return Products();
			}
			if (scope == "standardcimv2" && className.Equals("MSFT_NetAdapter", StringComparison.OrdinalIgnoreCase))
			{
				return Adapters();
			}
			throw new ManagementException("Invalid class");
		}

		// The processes in /proc that can still be read.
		private static IEnumerable<ManagementObject> Processes()
		{
			var boot = File.ReadAllLines("/proc/stat").First(line => line.StartsWith("btime ", StringComparison.Ordinal));
			var bootTime = DateTimeOffset.FromUnixTimeSeconds(long.Parse(boot.Substring(6), CultureInfo.InvariantCulture)).UtcDateTime;
			var ticks = (double)sysconf(_SC_CLK_TCK);
			foreach (var folder in Directory.GetDirectories("/proc"))
			{
				uint id;
				var stat = Read(folder + "/stat", null);
				if (!uint.TryParse(Path.GetFileName(folder), out id) || stat == null)
				{
					continue;
				}
				// The fields after the program's name in brackets: state, parent, ... and, 20th, the start.
				var fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
				var started = bootTime.AddSeconds(long.Parse(fields[19], CultureInfo.InvariantCulture) / ticks);
				var commandLine = Read(folder + "/cmdline", "").TrimEnd('\0').Replace('\0', ' ');
				var file = new byte[4096];
				var length = readlink(folder + "/exe", file, file.Length);
				yield return new ManagementObject(new Dictionary<string, object>
				{
					{ "ProcessId", id },
					{ "ParentProcessId", uint.Parse(fields[1], CultureInfo.InvariantCulture) },
					{ "CreationDate", ManagementDateTimeConverter.ToDmtfDateTime(started) },
					{ "ExecutablePath", length > 0 ? Encoding.UTF8.GetString(file, 0, length).Replace('/', '\\') : null },
					{ "CommandLine", commandLine.Length > 0 ? commandLine : null },
				});
			}
		}

		// The disks in /sys/block that are devices.
		private static IEnumerable<ManagementObject> Disks()
		{
			return Directory.GetDirectories("/sys/block").Where(disk => Directory.Exists(disk + "/device")).Select(disk =>
				new ManagementObject(new Dictionary<string, object>
				{
					{ "Model", Read(disk + "/device/model", null) },
					{ "SerialNumber", Read(disk + "/serial", null) ?? Read(disk + "/device/serial", null) },
				}));
		}

		// The machine's product id, where it can be read.
		private static IEnumerable<ManagementObject> Products()
		{
			var uuid = Read("/sys/class/dmi/id/product_uuid", null);
			return (uuid == null ? new string[0] : new[] { uuid }).Select(id =>
				new ManagementObject(new Dictionary<string, object> { { "UUID", id } }));
		}

		// The network interfaces but the loopback, with their address as WMI writes it.
		private static IEnumerable<ManagementObject> Adapters()
		{
			return Directory.GetDirectories("/sys/class/net").Where(adapter => Path.GetFileName(adapter) != "lo").Select(adapter =>
				new ManagementObject(new Dictionary<string, object>
				{
					{ "Name", Path.GetFileName(adapter) },
					{ "NetworkAddresses", new[] { Read(adapter + "/address", "").Replace(":", "").ToUpperInvariant() } },
				}));
		}

		// The file's text, trimmed, or the fallback where it cannot be read or is empty.
		internal static string Read(string path, string fallback)
		{
			try
			{
				var text = File.ReadAllText(path).Trim();
				return text.Length > 0 ? text : fallback;
			}
			catch (Exception problem) when (problem is IOException || problem is UnauthorizedAccessException)
			{
				return fallback;
			}
		}

		[DllImport("libc")]
		private static extern long sysconf(int name);

		[DllImport("libc", SetLastError = true)]
		private static extern int readlink(string path, byte[] buffer, int size);
	}
}
