/*
 * Runs the helper's window and connection modes as processes, passing their settings in GP_
 * variables. Each test checks the exit code, the output and, through Result.Took, how long the run
 * lasted from start to exit. The window tests need an X display. The message test uses xdotool to
 * find the message window by its title and to answer it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// The helper's window and connection modes; the windows need a display (Xvfb).
public class WindowTests
{
	[Fact]
	public void WindowOwnerWritesTheOwnersOfBothEnds()
	{
		// Port 0 lets the system pick a free port, and both ends are on loopback, so the whole
		// connection belongs to this process.
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		using (var client = new TcpClient(AddressFamily.InterNetwork))
		{
			client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
			using (var served = listener.AcceptTcpClient())
			{
				// These name both ends of the connection and the process serving it, which is this
				// test's own process.
				var environment = new Dictionary<string, string>
				{
					{ "GP_CLIENT_PORT", ((IPEndPoint)client.Client.LocalEndPoint).Port.ToString() },
					{ "GP_SERVER_ADDRESS", "127.0.0.1" },
					{ "GP_SERVER_PORT", ((IPEndPoint)listener.LocalEndpoint).Port.ToString() },
					{ "GP_SERVER_PID", Environment.ProcessId.ToString() },
				};
				var result = Programs.RunHelper(environment, "--window-owner");
				Assert.Equal(0, result.Code);
				// The output is the owners of the two ends joined by |; both ends belong to this
				// test's process, so the two must match.
				var owners = result.Output.Split('|');
				Assert.Equal(2, owners.Length);
				Assert.StartsWith("S-1-", owners[0]);
				Assert.Equal(owners[0], owners[1]);

				// A port with a sign is no port.
				environment["GP_CLIENT_PORT"] = "+" + environment["GP_CLIENT_PORT"];
				Assert.Equal(2, Programs.RunHelper(environment, "--window-owner").Code);
			}
		}
		listener.Stop();
	}

	[Fact]
	public void TheStartingWindowClosesOnceItsTimePasses()
	{
		var result = Programs.RunHelper(new Dictionary<string, string> { { "GP_STARTING_LIMIT_MS", "1500" } }, "--starting-window");
		Assert.Equal(0, result.Code);
		// Took covers the whole run, so at least the 1500 ms limit must pass before the helper
		// exits.
		Assert.True(result.Took >= TimeSpan.FromMilliseconds(1500), result.Took + " " + result.Error);
	}

	[Fact]
	public void TheStartingWindowClosesAtOnceWhenTheTrayHasEnded()
	{
		int ended;
		// /bin/true exits at once, so after WaitForExit its id names a process that has ended,
		// which is then given as the tray's pid.
		using (var tray = Process.Start("/bin/true"))
		{
			tray.WaitForExit();
			ended = tray.Id;
		}
		var environment = new Dictionary<string, string> { { "GP_STARTING_LIMIT_MS", "50000" }, { "GP_TRAY_PID", ended.ToString() } };
		var result = Programs.RunHelper(environment, "--starting-window");
		Assert.Equal(0, result.Code);
		// The 50 s limit is far above 30 s, so a run shorter than 30 s shows that the window
		// closed because the tray had ended, not because its time ran out.
		Assert.True(result.Took < TimeSpan.FromSeconds(30), result.Took + " " + result.Error);
	}

	[Fact]
	public void TheMessageShowsUntilItsOkIsPressed()
	{
		var title = "Message " + Guid.NewGuid().ToString("N");
		var environment = new Dictionary<string, string> { { "GP_MESSAGE_TITLE", title }, { "GP_MESSAGE_TEXT", "The plan was saved." } };
		var clock = Stopwatch.StartNew();
		using (var message = Programs.Start(Programs.Helper, environment, "--message"))
		{
			var shown = "";
			// Up to 100 searches 200 ms apart, about 20 seconds, wait for a window whose title is
			// unique to this test.
			for (var tries = 0; tries < 100 && shown.Length == 0; tries++)
			{
				Thread.Sleep(200);
				shown = Programs.Shell("xdotool search --name '" + title + "'").Trim();
			}
			Assert.NotEqual("", shown);
			Assert.False(message.HasExited);
			Thread.Sleep(500);
			// Return answers the message box, after which the helper must end with code 0.
			Programs.Shell("xdotool key Return");
			Assert.Equal(0, Programs.Finish(message, clock).Code);
		}
	}

	[Fact]
	public void TheAppWindowModesNeedTheirVariablesAndFindNoWindowOfAnUnusedProfile()
	{
		// Without GP_PROFILE_DIR both modes answer 2, and a wait limit of 0 is refused the same
		// way.
		Assert.Equal(2, Programs.RunHelper(null, "--raise-window").Code);
		Assert.Equal(2, Programs.RunHelper(null, "--wait-app-window").Code);
		var profile = new Dictionary<string, string> { { "GP_PROFILE_DIR", Programs.TempFolder() }, { "GP_WAIT_LIMIT_MS", "0" } };
		Assert.Equal(2, Programs.RunHelper(profile, "--wait-app-window").Code);

		// A new, empty profile folder has no programs, so the wait runs its full 700 ms and writes
		// nothing.
		profile["GP_WAIT_LIMIT_MS"] = "700";
		var waited = Programs.RunHelper(profile, "--wait-app-window");
		Assert.Equal(0, waited.Code);
		Assert.Equal("", waited.Output);
		Assert.True(waited.Took >= TimeSpan.FromMilliseconds(700));

		var raised = Programs.RunHelper(profile, "--raise-window");
		Assert.Equal(0, raised.Code);
		Assert.Equal("", raised.Output);
	}

	[Fact]
	public void RaisingTheStartingWindowWithNoOtherCopyWritesNothing()
	{
		// No other copy of the starting window is running, so nothing is raised, and the mode
		// still exits 0 without writing anything.
		var result = Programs.RunHelper(null, "--raise-starting-window");
		Assert.Equal(0, result.Code);
		Assert.Equal("", result.Output);
	}
}
