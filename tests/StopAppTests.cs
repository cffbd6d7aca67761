/*
 * Points XDG_DATA_HOME at a new folder for each test, so the helper's data folder becomes that
 * folder's GanttPulse folder, and gives each test an app folder of its own. Each test then runs
 * --stop-app on the app folder. It checks which processes still run and which notes in the data
 * folder stay, go or are moved. Tests run one at a time because the assembly turns off parallel
 * runs.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// --stop-app FOLDER [--upgrade]: what runs from the folder ends, and the data folder's notes.
public class StopAppTests
{
	private readonly string data = Programs.TempFolder();
	private readonly string app = Programs.TempFolder();

	private Dictionary<string, string> Environment => new Dictionary<string, string> { { "XDG_DATA_HOME", data } };
	private string DataDir => Path.Combine(data, "GanttPulse");
	private string ProfileDir => Path.Combine(DataDir, "login-profile");

	// The folder as StopApp compares it: with \ separators.
	private string AppFolder => app.Replace('/', '\\');

	// A shell running from the app's folder, which has started a program from outside it that names the browser profile.
	private (Process Shell, int Browser) StartAppWithBrowser()
	{
		Directory.CreateDirectory(ProfileDir);
		var page = Path.Combine(ProfileDir, "page");
		File.WriteAllText(page, "");
		// A copy of sh inside the app folder makes the shell a program run from that folder, while
		// tail is run from outside it.
		File.Copy("/bin/sh", Path.Combine(app, "sh"));
		var start = new ProcessStartInfo(Path.Combine(app, "sh"));
		start.ArgumentList.Add("-c");
		// $0 is the page path given as the next argument, so tail's command line contains the
		// profile folder; that is how the helper finds the browser's programs, and wait keeps the
		// shell alive.
		start.ArgumentList.Add("tail -f \"$0\" & wait");
		start.ArgumentList.Add(page);
		var shell = Process.Start(start);
		// Up to 50 tries 100 ms apart wait for tail to appear among the shell's children, which
		// pgrep -P lists.
		for (var tries = 0; tries < 50; tries++)
		{
			var browser = Programs.Shell("pgrep -P " + shell.Id + " tail").Trim();
			if (browser.Length > 0)
			{
				return (shell, int.Parse(browser));
			}
			Thread.Sleep(100);
		}
		throw new Xunit.Sdk.XunitException("the shell started nothing");
	}

	private static bool Runs(int id)
	{
		// A process that has ended but has not yet been reaped stays in /proc with state Z, so it
		// counts as not running.
		return Directory.Exists("/proc/" + id) && !File.ReadAllText("/proc/" + id + "/stat").Contains(") Z ");
	}

	[Fact]
	public void APlainStopEndsWhatRunsFromTheFolderAndWhatItStarted()
	{
		var (shell, browser) = StartAppWithBrowser();
		File.WriteAllText(Path.Combine(DataDir, ".running-file"), "plan.gp");
		// The note names the shell, which the stop ends, so the note becomes stale.
		File.WriteAllText(Path.Combine(DataDir, ".connector"), shell.Id + "\n");

		var result = Programs.RunHelper(Environment, "--stop-app", AppFolder);

		Assert.Equal(0, result.Code);
		Assert.True(shell.WaitForExit(5000));
		Assert.False(Runs(browser));
		// The connector's note names a program that was ended; the open file's note stays.
		Assert.False(File.Exists(Path.Combine(DataDir, ".connector")));
		Assert.True(File.Exists(Path.Combine(DataDir, ".running-file")));
		Assert.False(File.Exists(Path.Combine(DataDir, ".resume-file")));
	}

	[Fact]
	public void AnUpgradeSparesTheBrowserOutsideTheFolderAndKeepsTheOpenFile()
	{
		var (shell, browser) = StartAppWithBrowser();
		File.WriteAllText(Path.Combine(DataDir, ".running-file"), "plan.gp");
		File.WriteAllText(Path.Combine(DataDir, ".connector"), Process.GetCurrentProcess().Id + "\n");
		try
		{
			var result = Programs.RunHelper(Environment, "--stop-app", AppFolder, "--upgrade");

			Assert.Equal(0, result.Code);
			Assert.True(shell.WaitForExit(5000));
			// With --upgrade only what runs from the folder ends, so tail, run from outside it, is
			// still running.
			Assert.True(Runs(browser));
			// The open file's name moves from .running-file into .resume-file.
			Assert.Equal("plan.gp", File.ReadAllText(Path.Combine(DataDir, ".resume-file")));
			Assert.False(File.Exists(Path.Combine(DataDir, ".running-file")));
			// The connector that wrote this note still runs.
			Assert.True(File.Exists(Path.Combine(DataDir, ".connector")));
		}
		finally
		{
			// Killing tail here, even after a failed assertion, keeps it from outliving the test.
			Programs.Shell("kill " + browser);
		}
	}

	[Fact]
	public void AStaleConnectorNoteGoesEvenWhenNothingRunsFromTheFolder()
	{
		Directory.CreateDirectory(DataDir);
		// A first line that is not a number names no program, so the note counts as stale.
		File.WriteAllText(Path.Combine(DataDir, ".connector"), "not a number\n");

		var result = Programs.RunHelper(Environment, "--stop-app", AppFolder);

		Assert.Equal(0, result.Code);
		Assert.False(File.Exists(Path.Combine(DataDir, ".connector")));
	}
}
