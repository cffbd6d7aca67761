using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the built programs as their users do: as processes, through mono where the OS is not Windows.
internal static class Programs
{
	// bin/<configuration>/net10.0/ of this project, beside which the programs' own bin folders lie.
	private static readonly string Configuration = Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)));
	private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

	public static readonly string HelperFolder = Path.Combine(Root, "helper/bin", Configuration, "net48");
	public static readonly string LauncherFolder = Path.Combine(Root, "launcher/bin", Configuration, "net48");
	public static readonly string Helper = Path.Combine(HelperFolder, "GanttPulseHelper.exe");

	public sealed class Result
	{
		public int Code;
		public string Output;
		public string Error;
		public TimeSpan Took;
	}

	// Starts the program without waiting; null values remove a variable.
	public static Process Start(string exe, IDictionary<string, string> environment, params string[] args)
	{
		var start = new ProcessStartInfo(OperatingSystem.IsWindows() ? exe : "mono")
		{
			UseShellExecute = false,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
		};
		if (!OperatingSystem.IsWindows())
		{
			start.ArgumentList.Add(exe);
		}
		foreach (var arg in args)
		{
			start.ArgumentList.Add(arg);
		}
		foreach (var variable in environment ?? new Dictionary<string, string>())
		{
			start.Environment[variable.Key] = variable.Value;
		}
		return Process.Start(start);
	}

	// Runs the program to its end, with its exit code and what it wrote.
	public static Result Run(string exe, IDictionary<string, string> environment, params string[] args)
	{
		var clock = Stopwatch.StartNew();
		using (var program = Start(exe, environment, args))
		{
			return Finish(program, clock);
		}
	}

	public static Result Finish(Process program, Stopwatch clock)
	{
		var output = program.StandardOutput.ReadToEndAsync();
		var error = program.StandardError.ReadToEndAsync();
		if (!program.WaitForExit(60000))
		{
			program.Kill(true);
			Assert.Fail("still running after a minute");
		}
		Task.WaitAll(output, error);
		return new Result { Code = program.ExitCode, Output = output.Result, Error = error.Result, Took = clock.Elapsed };
	}

	public static Result RunHelper(IDictionary<string, string> environment, params string[] args)
	{
		return Run(Helper, environment, args);
	}

	// A new empty folder for one test.
	public static string TempFolder()
	{
		var folder = Path.Combine(Path.GetTempPath(), "gp-test-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(folder);
		return folder;
	}

	// A program on this machine (sh, xdotool, ...) run to its end.
	public static string Shell(string command)
	{
		var start = new ProcessStartInfo("/bin/sh") { RedirectStandardOutput = true };
		start.ArgumentList.Add("-c");
		start.ArgumentList.Add(command);
		using (var program = Process.Start(start))
		{
			var output = program.StandardOutput.ReadToEnd();
			program.WaitForExit();
			return output;
		}
	}
}
