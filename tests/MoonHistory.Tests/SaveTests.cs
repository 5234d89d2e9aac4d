/*
 * Checks what the per-save run record does across restarts of the example process. Each test first
 * runs a process that records a day and saves. A second process then reuses the same folder and
 * runs the Restart script, which hosts save1 at a chosen day and shows the panel. The tests cover
 * loading the saved run, counting days missing from the record, starting a new run when the save
 * is behind the record or the crew is fired, and leaving an unreadable record untouched.
 */
using Xunit;

namespace MoonHistory.Tests;

public class SaveTests
{
    /// <summary>
    /// The `day 3` line is the save's current day. Other tests replace it, or the route line, to
    /// set up different cases.
    /// </summary>
    private const string Restart = """
        host save1
        crew Alice Bob
        day 3
        start
        route ExperimentationLevel 41 Experimentation
        show
        """;

    [Fact]
    public void A_saved_day_is_in_this_run_after_a_restart()
    {
        using var first = new ExampleProcess();
        first.Send(Scripts.Day + "\nsave");
        first.End();
        var output = ExampleProcess.Run(Restart, first.Folder);
        Assert.Contains("Loaded this run's history from save1: 1 visit(s), day 1", output);
        Assert.Contains("Visits: 1 this run · 1 all time · last: day 1", output);
    }

    [Fact]
    public void Days_missing_from_the_record_are_counted_and_a_save_behind_it_starts_a_new_run()
    {
        using var first = new ExampleProcess();
        first.Send(Scripts.Day + "\nsave");
        first.End();
        // The record ends at day 1 and the save is at day 3, so 3 − 1 = 2 days are missing. The
        // same gap shows on the panel after landing.
        var output = ExampleProcess.Run(Restart + "\nland\nshow", first.Folder);
        Assert.Contains("2 day(s) of this run weren't recorded (save is at day 3, record at day 1)", output);
        Assert.Contains("  2 days of this run weren't recorded", output);

        // A save at day 0, behind a record at day 1, can't belong to the same run. A new run
        // starts, while the all-time visit stays.
        output = ExampleProcess.Run(Restart.Replace("day 3", "day 0") + "\nland\nshow", first.Folder);
        Assert.Contains("The save is at day 0 but this run's history is at day 1: the slot was reset elsewhere, starting a new run", output);
        Assert.Contains("Visits: 0 this run · 1 all time", output);

        // A first day that isn't recorded (RecordCompany off) still counts the days before it.
        output = ExampleProcess.Run("set General RecordCompany false\n" + Restart.Replace("ExperimentationLevel 41 Experimentation", "CompanyBuildingLevel 71 Gordion") + "\nland\nleave\ntakeoff 0", first.Folder);
        Assert.Contains("2 day(s) of this run weren't recorded (save is at day 3, record at day 1)", output);
    }

    [Fact]
    public void Firing_after_a_wipe_marks_it_fired_and_starts_a_new_run()
    {
        using var p = new ExampleProcess();
        // Firing right after a wipe marks the wiped day as fired and resets this run to zero
        // visits.
        p.Send(Scripts.Wipe + "\nfire\nshow");
        var output = p.End();
        Assert.Contains("(day 1 marked fired), new run", output);
        Assert.Contains("Visits: 0 this run · 1 all time", output);
        var log = new VisitLog(System.IO.Path.Combine(p.Folder, "BepInEx/MoonHistory/visits.jsonl"), false, null);
        log.Load();
        Assert.True(log.Visits[0].Fired);
        Assert.Equal(1, SideStats.Build(log.Visits, null).WipesEndedRun);
        // The run record is stored as a JSON string inside the save file, so its quotes appear
        // escaped in the raw text.
        Assert.Contains("\\\"Visits\\\":[]", p.Read("ModData/save1/MoonHistory.Run.json"));
    }

    [Fact]
    public void A_record_that_cant_be_read_is_not_overwritten()
    {
        using var p = new ExampleProcess();
        // This is valid JSON text, but its Visits value is a number where a list is expected, so
        // the run record can't be read.
        const string unreadable = "\"{\\\"Visits\\\":5}\"";
        p.Write("ModData/save1/MoonHistory.Run.json", unreadable);
        p.Send(Scripts.Day + "\nsave");
        var output = p.End();
        Assert.Contains("This run's history in save1 couldn't be read", output);
        // The day is still recorded in the all-time log even though the run record couldn't be
        // loaded.
        Assert.Contains("recorded: haul 230", output);
        // Saving must leave the unreadable record exactly as it was.
        Assert.Equal(unreadable, p.Read("ModData/save1/MoonHistory.Run.json"));
    }
}
