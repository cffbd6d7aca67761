/*
 * Copies the built launcher's folder into a new temp folder for each test, with or without
 * node.exe, and runs the launcher from there as a process. Each test checks the exit code and,
 * where node is started, the node-started.txt record that node writes beside the launcher. That
 * record is read only once it has appeared.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The launcher, run from a folder of its own, with the Node.js stand-in beside it or not.
public class LauncherTests
{
	/// <summary>
	/// Each call gets a fresh folder, so one test's node-started.txt never shows up in another
	/// test.
	/// </summary>
	private static string LauncherIn(bool withNode)
	{
		var folder = Programs.TempFolder();
		foreach (var file in Directory.GetFiles(Programs.LauncherFolder))
		{
			if (withNode || Path.GetFileName(file) != "node.exe")
			{
				File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
			}
		}
		return Path.Combine(folder, "GanttPulse.exe");
	}

	// What the Node.js stand-in was started with, once it has written it.
	private static string[] NodeStartedBeside(string launcher)
	{
		var record = Path.Combine(Path.GetDirectoryName(launcher), "node-started.txt");
		// Up to 100 tries 100 ms apart, about ten seconds, wait for the record; if it never
		// appears, ReadAllLines throws and the test fails.
		for (var tries = 0; tries < 100 && !File.Exists(record); tries++)
		{
			Thread.Sleep(100);
		}
		// This extra pause gives the writer time to finish the file after it first appears.
		Thread.Sleep(200);
		return File.ReadAllLines(record);
	}

	[Fact]
	public void ItStartsNodeWithTheTrayScriptAndWithoutTheCodeLoadingVariables()
	{
		var launcher = LauncherIn(withNode: true);
		// A null value removes NODE_EXTRA_CA_CERTS, which leaves only the lowercase
		// node_extra_ca_certs, a separate name on Linux.
		var environment = new Dictionary<string, string>
		{
			{ "NODE_OPTIONS", "--require evil.js" }, { "NODE_ENV", "production" },
			{ "node_extra_ca_certs", "/certs.pem" }, { "OPENSSL_CONF", "/evil.cnf" }, { "NODE_EXTRA_CA_CERTS", null },
		};
		Assert.Equal(0, Programs.Run(launcher, environment).Code);

		var started = NodeStartedBeside(launcher);
		Assert.Equal("--disable-sigusr1", started[0]);
		Assert.Equal(@"app\browser-main.js", started[1]);
		Assert.Equal("folder=" + Path.GetDirectoryName(launcher), started[2]);
		// The lines from index 3 on are the variables node saw, sorted so the check does not rest
		// on their order; NODE_OPTIONS and OPENSSL_CONF must be gone.
		Assert.Equal(new[] { "NODE_ENV=production", "node_extra_ca_certs=/certs.pem" }, Sorted(started[3..]));
	}

	private static string[] Sorted(string[] lines)
	{
		System.Array.Sort(lines, System.StringComparer.Ordinal);
		return lines;
	}

	[Fact]
	public void WithoutNodeItExitsWithCouldNotStart()
	{
		var result = Programs.Run(LauncherIn(withNode: false), new Dictionary<string, string> { { "GANTTPULSE_NO_DIALOGS", "1" } });
		Assert.Equal(1, result.Code);
	}

	[Fact]
	public void TheTaskbarQuestionAnswersWhetherTheDisplayHasATray()
	{
		var launcher = LauncherIn(withNode: true);
		// Exit code 3 answers that the display has no tray.
		Assert.Equal(3, Programs.Run(launcher, null, "--taskbar").Code);
		using (var tray = Process.Start("trayer"))
		{
			try
			{
				// The tray takes a moment to claim the display's tray selection.
				var code = 3;
				// Up to 20 tries 300 ms apart, about six seconds, stop as soon as the code is no
				// longer 3.
				for (var tries = 0; tries < 20 && code == 3; tries++)
				{
					Thread.Sleep(300);
					code = Programs.Run(launcher, null, "--taskbar").Code;
				}
				Assert.Equal(0, code);
			}
			finally
			{
				tray.Kill();
			}
		}
	}

	[Fact]
	public void TheTaskbarSwitchWithAnotherArgumentIsALaunch()
	{
		var launcher = LauncherIn(withNode: true);
		// With a second argument, --taskbar asks nothing: node is started as in a plain launch and
		// the launcher exits 0.
		Assert.Equal(0, Programs.Run(launcher, null, "--taskbar", "now").Code);
		Assert.Equal("--disable-sigusr1", NodeStartedBeside(launcher)[0]);
	}
}
