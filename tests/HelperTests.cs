/*
 * Runs the built helper as a process and checks its exit codes and what it writes on standard
 * output. The hardware-ids test compares a full run with a one-part run, so that part's lines must
 * come out the same both ways.
 */
using System;
using Xunit;

// The helper's entry point and --hardware-ids.
public class HelperTests
{
	[Fact]
	public void NoModeOrAnUnknownOneExitsWithBadArguments()
	{
		Assert.Equal(2, Programs.RunHelper(null).Code);
		Assert.Equal(2, Programs.RunHelper(null, "--no-such-mode").Code);
	}

	[Fact]
	public void HardwareIdsWritesTheThreePartsInOrder()
	{
		var result = Programs.RunHelper(null, "--hardware-ids");
		Assert.Equal(0, result.Code);
		// Each part starts with a marker line ended by CRLF, so the adapters part must open the
		// output, with disks and then machine ids after it.
		var adapters = result.Output.IndexOf("### ADAPTERS\r\n", StringComparison.Ordinal);
		var disks = result.Output.IndexOf("### DISKS\r\n", StringComparison.Ordinal);
		var machineIds = result.Output.IndexOf("### MACHINEIDS\r\n", StringComparison.Ordinal);
		Assert.True(adapters == 0 && disks > adapters && machineIds > disks, result.Output);
		// The MachineGuid comes first in its part, read from the registry.
		var machineGuid = result.Output.Substring(machineIds).Split("\r\n")[1];
		Assert.True(Guid.TryParse(machineGuid, out _), result.Output);
		Assert.DoesNotContain("#GP-ERR#", result.Output);

		// One part alone is that part's lines, with no marker.
		var disksAlone = Programs.RunHelper(null, "--hardware-ids", "disks");
		Assert.Equal(0, disksAlone.Code);
		// In the full output, the disks part runs from just past its marker up to the machine ids
		// marker, and the one-part run must write exactly that text.
		Assert.Equal(result.Output.Substring(disks + "### DISKS\r\n".Length, machineIds - disks - "### DISKS\r\n".Length), disksAlone.Output);
	}

	[Fact]
	public void AnUnknownHardwareSourceExitsWithBadArgumentsWritingNothing()
	{
		// Only the lowercase disks names a part, so "Disks" is refused before anything is written.
		var result = Programs.RunHelper(null, "--hardware-ids", "Disks");
		Assert.Equal(2, result.Code);
		Assert.Equal("", result.Output);
	}
}
