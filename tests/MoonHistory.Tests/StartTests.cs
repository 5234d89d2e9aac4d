/*
 * Starts the example process, checks the load message and the default config it writes, then
 * restarts with Enabled set to false and checks that nothing is recorded or written.
 */
using Xunit;

namespace MoonHistory.Tests;

public class StartTests
{
    [Fact]
    public void Loads_with_every_hook_and_records_nothing_when_disabled()
    {
        using var first = new ExampleProcess();
        first.Send("host save1");
        Assert.Contains("MoonHistory 1.0.1 loaded: 0 all-time visits in BepInEx/MoonHistory/visits.jsonl, haul method Kept, 7/7 hooks", first.End());
        var config = first.Read("BepInEx/config/talvotor.moonhistory.cfg");
        Assert.Contains("Enabled = True", config);

        // Only the Enabled line changes, and the second process reuses the same folder and its
        // config.
        first.Write("BepInEx/config/talvotor.moonhistory.cfg", config.Replace("Enabled = True", "Enabled = false"));
        var output = ExampleProcess.Run(Scripts.Day, first.Folder);
        Assert.Contains("loaded but Enabled = false: nothing is recorded", output);
        Assert.DoesNotContain("recorded:", output);
        // With recording off, the visit log file is never created.
        Assert.False(System.IO.File.Exists(System.IO.Path.Combine(first.Folder, "BepInEx/MoonHistory/visits.jsonl")));
    }
}
