/*
 * Ends every process whose executable lies under a given folder, together with the processes those
 * started, and reports whether any remain. Run reads one WMI snapshot of parents and start times.
 * It spares this process and its chain of starters, plus, on an upgrade, the app's browser
 * processes outside the folder. It finds what runs under the folder, widens that by descent, kills
 * it and waits up to five seconds in all, then checks again. StillRunning is returned if anything
 * survives; otherwise an upgrade keeps the open-file note.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Management;

// Ends the app's programs before the app is updated or removed.
internal static class StopApp
{
	public const string Mode = "--stop-app";
	private const string ProgramFamilies = "SELECT ProcessId, ParentProcessId, CreationDate FROM Win32_Process";
	private const string ProgramFiles = "SELECT ProcessId, ExecutablePath FROM Win32_Process";
	private const int WaitForEndMs = 5000;

	// Ends the programs running from the folder and what they started; on an upgrade, keeps the open file for the next start.
	public static int Run(string folder, bool isUpgrade)
	{
		// A missing or blank folder, or one made only of separators, makes the run do nothing and
		// return Done.
		var root = RootOf(folder);
		if (root == null)
		{
			return HelperExit.Done;
		}
		if (!isUpgrade)
		{
			// Windows are closed only when not upgrading, and before the process snapshot is
			// taken.
			AppWindows.CloseAll(AppWindows.LoginProfileDir());
		}

		var families = ReadFamilies();
		// This program and the ones that started it stay.
		var spared = ThisProgramAndItsStarters(families);
		// On an upgrade, the app's browser programs running from outside the folder stay as well.
		if (isUpgrade)
		{
			spared.UnionWith(AppBrowserOutside(root));
		}
		// The spared set is applied both here and while walking descendants, so nothing spared is
		// ever put in the kill list.
		var running = RunningFrom(root, spared);
		if (running.Count == 0)
		{
			ConnectorAnnouncement.RemoveIfStale(new HashSet<int>());
			return HelperExit.Done;
		}
		var doomed = WithWhatTheyStarted(running, families, spared);
		EndAll(doomed);
		WaitForEnd(doomed);
		ConnectorAnnouncement.RemoveIfStale(doomed);
		// A fresh query checks the folder again, so a process that refused to end or started in
		// the meantime gives StillRunning.
		if (RunningFrom(root, spared).Count > 0)
		{
			return HelperExit.StillRunning;
		}
		if (isUpgrade)
		{
			UpdateResume.KeepForNextStart();
		}
		return HelperExit.Done;
	}

	// The folder with a separator at its end; nothing at all when it has no path in it.
	private static string RootOf(string folder)
	{
		if (string.IsNullOrWhiteSpace(folder))
		{
			return null;
		}
		// The trailing separator keeps C:\App from matching C:\AppOld\x.exe: C:\App\\ becomes
		// C:\App\, while a lone \ stays \, of length one, and is rejected.
		var root = folder.TrimEnd('\\') + "\\";
		return root.Length <= 1 ? null : root;
	}

	// When each running program started, and what it started, listed by who it was started by.
	private static Families ReadFamilies()
	{
		var families = new Families();
		using (var searcher = new ManagementObjectSearcher(ProgramFamilies))
		using (var found = searcher.Get())
		{
			foreach (ManagementObject program in found)
			{
				var identifier = Convert.ToInt32(program["ProcessId"]);
				var parent = Convert.ToInt32(program["ParentProcessId"]);
				List<int> children;
				if (!families.ChildrenOf.TryGetValue(parent, out children))
				{
					children = new List<int>();
					families.ChildrenOf[parent] = children;
				}
				children.Add(identifier);
				families.ParentOf[identifier] = parent;
				DateTime started;
				// A process whose CreationDate cannot be converted gets no StartOf entry, and
				// neither walk goes through it.
				if (TryStartTime(program["CreationDate"] as string, out started))
				{
					families.StartOf[identifier] = started;
				}
				program.Dispose();
			}
		}
		return families;
	}

	// The time WMI wrote for a process, which ends in a UTC offset instead of a local time zone.
	private static bool TryStartTime(string written, out DateTime started)
	{
		started = DateTime.MinValue;
		if (string.IsNullOrEmpty(written))
		{
			return false;
		}
		try
		{
			started = ManagementDateTimeConverter.ToDateTime(written);
			return true;
		}
		catch (ArgumentOutOfRangeException)
		{
			return false;
		}
	}

	// This program and its starters, followed up as long as each one started no earlier than its parent,
	// so that a parent's identifier number used again by a stranger is not followed.
	private static HashSet<int> ThisProgramAndItsStarters(Families families)
	{
		var spared = new HashSet<int>();
		int current;
		using (var me = Process.GetCurrentProcess())
		{
			current = me.Id;
		}
		int parent;
		DateTime started;
		DateTime parentStarted;
		// The walk stops when an id comes up a second time, when the parent or either start time
		// is unknown, or when the parent started after the child. This process is always in the
		// set, even with no chain at all.
		while (spared.Add(current) &&
			families.ParentOf.TryGetValue(current, out parent) &&
			families.StartOf.TryGetValue(current, out started) &&
			families.StartOf.TryGetValue(parent, out parentStarted) &&
			started >= parentStarted)
		{
			current = parent;
		}
		return spared;
	}

	// The programs whose files are in the folder being updated, whoever started them, less the spared ones.
	private static List<int> RunningFrom(string root, HashSet<int> spared)
	{
		var running = new List<int>();
		using (var searcher = new ManagementObjectSearcher(ProgramFiles))
		using (var found = searcher.Get())
		{
			foreach (ManagementObject program in found)
			{
				var path = program["ExecutablePath"] as string;
				var identifier = Convert.ToInt32(program["ProcessId"]);
				if (path != null &&
					path.StartsWith(root, StringComparison.OrdinalIgnoreCase) &&
					!spared.Contains(identifier))
				{
					running.Add(identifier);
				}
				program.Dispose();
			}
		}
		return running;
	}

	// The identifier numbers of the app's browser programs except the ones in the folder being updated.
	private static HashSet<int> AppBrowserOutside(string root)
	{
		var outside = new HashSet<int>(AppWindows.ProgramsStartedWith(AppWindows.LoginProfileDir()));
		// Processes under the folder are taken out of the spared ones, so on an upgrade those are
		// still ended.
		outside.ExceptWith(RunningFrom(root, new HashSet<int>()));
		return outside;
	}

	// The programs to end: the named ones and what they started, started no earlier than their starter.
	private static HashSet<int> WithWhatTheyStarted(List<int> targets, Families families, HashSet<int> spared)
	{
		var doomed = new HashSet<int>(targets);
		var queue = new Queue<int>(targets);
		while (queue.Count > 0)
		{
			int current = queue.Dequeue();
			List<int> children;
			DateTime currentStarted;
			// The walk is breadth-first, and doomed.Add both records a child and keeps it from
			// being queued twice. A child with id zero, a spared child, or one that started before
			// its parent is neither added nor walked through.
			if (!families.ChildrenOf.TryGetValue(current, out children) ||
				!families.StartOf.TryGetValue(current, out currentStarted))
			{
				continue;
			}
			foreach (var child in children)
			{
				if (child != 0 && !spared.Contains(child) && families.StartOf.ContainsKey(child))
				{
					DateTime childStarted = families.StartOf[child];
					if (childStarted >= currentStarted && doomed.Add(child))
					{
						queue.Enqueue(child);
					}
				}
			}
		}
		return doomed;
	}

	// Ends every program, leaving out the ones that have already ended.
	private static void EndAll(HashSet<int> doomed)
	{
		// Processes are killed from the highest id to the lowest. Kill failures are swallowed, so
		// WaitForEnd and the fresh query in Run decide the outcome.
		var programs = new List<int>(doomed);
		programs.Sort();
		programs.Reverse();
		foreach (var id in programs)
		{
			using (var program = Open(id))
			{
				if (program == null)
				{
					continue;
				}
				try
				{
					program.Kill();
				}
				catch (InvalidOperationException)
				{
					// It ended between being listed and being asked to end.
				}
				catch (Win32Exception)
				{
					// It could not be ended.
				}
			}
		}
	}

	// Waits for what was asked to end to be gone, for at most five seconds.
	public static void WaitForEnd(HashSet<int> doomed)
	{
		var clock = Stopwatch.StartNew();
		foreach (var id in doomed)
		{
			// All waits share one five-second budget: if the first process takes 4200 ms to end,
			// every later one gets at most the 800 ms left.
			var remainingMs = WaitForEndMs - (int)clock.ElapsedMilliseconds;
			if (remainingMs <= 0)
			{
				return;
			}
			using (var program = Open(id))
			{
				if (program == null)
				{
					continue;
				}
				try
				{
					program.WaitForExit(remainingMs);
				}
				catch (Win32Exception)
				{
					// It could not be waited for.
				}
			}
		}
	}

	// The program with the identifier number, or nothing when it has ended.
	public static Process Open(int id)
	{
		try
		{
			// GetProcessById throws ArgumentException when no process has that id; the caller must
			// dispose the Process that is returned.
			return Process.GetProcessById(id);
		}
		catch (ArgumentException)
		{
			return null;
		}
	}

	// Who started each running program, and when it started.
	private sealed class Families
	{
		// ParentProcessId can name a process that started after this one did and that kept its identifier number.
		public readonly Dictionary<int, List<int>> ChildrenOf = new Dictionary<int, List<int>>();
		/// <summary>
		/// Maps each listed process to the parent id WMI reported for it.
		/// </summary>
		public readonly Dictionary<int, int> ParentOf = new Dictionary<int, int>();
		/// <summary>
		/// Holds start times only for processes whose CreationDate could be converted; both walks
		/// compare these to tell a real parent from an id used again.
		/// </summary>
		public readonly Dictionary<int, DateTime> StartOf = new Dictionary<int, DateTime>();
	}
}
