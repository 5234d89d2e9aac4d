/*
 * Each test runs the example program on a script of commands. It then checks the lines the program
 * prints and, through Read, the visit record written to BepInEx/MoonHistory/visits.jsonl. The
 * whole file is trimmed and parsed as one visit, so these tests expect a single recorded day.
 */
using System.IO;
using Xunit;

namespace MoonHistory.Tests;

public class DayTests
{
    [Fact]
    public void A_moon_day_records_the_kept_haul_and_the_death()
    {
        using var p = new ExampleProcess();
        p.Send(Scripts.Day);
        // The kept haul is the ship's gain over the day: 350 − 120 = 230.
        Assert.Contains("Day 1 on 41 Experimentation recorded: haul 230 (kept), 1 death(s)", p.End());
        var v = Visit.FromJson(p.Read("BepInEx/MoonHistory/visits.jsonl").Trim());
        Assert.Equal(("ExperimentationLevel", 120, 350, 900), (v.MoonKey, v.ShipBefore, v.ShipAfter, v.MoonTotal));
        Assert.Equal(("Rainy", "Stormy", "Level1Flow"), (v.Weather, v.WeatherLater, v.Interior));
        Assert.Equal((1, 200, 240), (v.Dilation, v.DayPercent, v.GameMinutes));
        Assert.Equal(new[] { "Alice", "Bob" }, v.Crew);
        Assert.Equal(("Bob", "VanillaStrangulation", "Strangled"), (v.Deaths[0].Name, v.Deaths[0].Tag, v.Deaths[0].Cause));
        Assert.True(v.Host);
        Assert.False(v.Wipe);
    }

    [Fact]
    public void HaulMethod_Vanilla_records_the_games_collected_figure()
    {
        // The setting is given before the script runs. Vanilla takes the game's collected figure,
        // 200, instead of the ship's gain of 230.
        var output = ExampleProcess.Run("set Haul HaulMethod Vanilla\n" + Scripts.Day);
        Assert.Contains("Day 1 on 41 Experimentation recorded: haul 200 (vanilla), 1 death(s)", output);
    }

    [Fact]
    public void A_Company_day_records_the_sale_and_no_haul_unless_RecordCompany_is_off()
    {
        using var p = new ExampleProcess();
        // The sale is the rise in the quota while landed: 430 − 130 = 300. Turning RecordCompany
        // off before the second landing leaves that day unrecorded, so no Day 2 line appears and
        // the log keeps one visit.
        p.Send(Scripts.Session + """

            route CompanyBuildingLevel 71 Gordion
            quota 130
            land
            quota 430
            leave
            takeoff 0
            set General RecordCompany false
            land
            quota 500
            leave
            takeoff 0
            """);
        var output = p.End();
        Assert.Contains("Day 1 on 71 Gordion recorded: sold 300", output);
        Assert.DoesNotContain("Day 2", output);
        var v = Visit.FromJson(p.Read("BepInEx/MoonHistory/visits.jsonl").Trim());
        Assert.True(v.Company);
        Assert.Equal(300, v.Sold);
        // A Company visit carries the sale and no haul.
        Assert.Null(v.Haul);
    }

    [Fact]
    public void A_challenge_day_is_recorded_only_with_RecordChallengeMoons()
    {
        // The challenge command goes ahead of the script, so the flag is already set when the save
        // loads and the session starts.
        var skipped = ExampleProcess.Run("challenge\n" + Scripts.Day);
        Assert.DoesNotContain("recorded", skipped);
        var recorded = ExampleProcess.Run("challenge\nset General RecordChallengeMoons true\n" + Scripts.Day);
        Assert.Contains("Day 1 on 41 Experimentation recorded", recorded);
    }

    [Fact]
    public void A_wipe_loses_the_ships_scrap()
    {
        using var p = new ExampleProcess();
        p.Send(Scripts.Wipe + "\nshow");
        var output = p.End();
        // With everyone dead, the 300 on the ship is lost, so the kept haul is 0.
        Assert.Contains("Day 1 on 41 Experimentation recorded: haul 0 (kept), 1 death(s), team wipe (lost 300)", output);
        Assert.Contains("Deaths: 1 this run · 1 all time · wipes 1 (all time 1)", output);
    }

    [Fact]
    public void The_optional_mods_events_and_lives_are_recorded()
    {
        using var p = new ExampleProcess();
        // The mods command comes first, so the optional mods' types are loaded before any events
        // or lives command.
        p.Send("mods\n" + Scripts.Session + """

            route ExperimentationLevel 41 Experimentation
            events Meteor Shower, Hoarding Bugs
            lives 2
            land
            leave
            takeoff 0
            show
            """);
        var output = p.End();
        Assert.Contains("Brutal Company Minus found: recording event names", output);
        Assert.Contains("recorded: haul 0 (kept), lives 2", output);
        // The panel lists the events by name, while the record keeps the order the events command
        // gave them.
        Assert.Contains("Events: Hoarding Bugs ×1 · Meteor Shower ×1 (all time)", output);
        Assert.Equal(new[] { "Meteor Shower", "Hoarding Bugs" }, Visit.FromJson(p.Read("BepInEx/MoonHistory/visits.jsonl").Trim()).Events);
    }

    [Fact]
    public void Refused_commands_leave_the_optional_mods_unloaded_and_the_script_going()
    {
        // Lives before mods and takeoff before any route are both refused, and the script still
        // reaches the Titan day. Because the mods never load, no lives figure is recorded.
        var output = ExampleProcess.Run(Scripts.Session + """

            lives 2
            takeoff 0
            route TitanLevel 8 Titan
            land
            leave
            takeoff 0
            """);
        Assert.Contains("can't do that: load the optional mods first (mods)", output);
        Assert.Contains("can't do that: route to a moon first (route)", output);
        Assert.Contains("Day 1 on 8 Titan recorded: haul 0 (kept)", output);
        Assert.DoesNotContain("lives 0", output);
    }
}
