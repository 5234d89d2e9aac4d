/*
 * Runs the example process with scripted days and checks the moon-history panel it prints. The
 * process starts on the moon of the last recorded day, is routed to other moons, and shows the
 * panel again. The tests cover which lines appear, how settings from the config file and from
 * runtime `set` commands hide parts of the panel, and how challenge days and moons that share a
 * name are shown.
 */
using Xunit;

namespace MoonHistory.Tests;

public class PanelTests
{
    [Fact]
    public void Show_prints_the_panel_of_the_moon_the_ship_is_at()
    {
        // The first `show` prints the panel for the moon of the other recorded day (220
        // Assurance). The `route` then moves to 41 Experimentation, and the second `show` prints
        // its panel. Each panel reads "2nd visit" because one visit is already recorded there. The
        // day 2 visit is "1 day ago" and the day 1 visit is "2 days ago", so both ages are
        // measured from the same current day.
        var output = ExampleProcess.Run(Scripts.Day + "\n" + Scripts.OtherMoonDay + """

            show
            route ExperimentationLevel 41 Experimentation
            show
            """);
        Assert.Contains("""
            History: 2nd visit · avg 300 · best 300
            HISTORY · 220 ASSURANCE
            Visits: 1 this run · 1 all time · last: day 2, quota 1 (1 day ago)
            Haul: avg 300, best 300 (day 2) · all time avg 300, best 300
            Interiors: Level2Flow ×1 (all time)
            """, output);
        // Only this panel has the brought-back share, the death lines, weather, day length and
        // time spent. The other moon's day recorded none of these, so empty sections are left off
        // instead of printed as zero.
        Assert.Contains("""
            History: 2nd visit · avg 230 · best 230 · 1 death (Strangled)
            HISTORY · 41 EXPERIMENTATION
            Visits: 1 this run · 1 all time · last: day 1, quota 1 (2 days ago)
            Haul: avg 230, best 230 (day 1) · all time avg 230, best 230
            Brought back: avg 230 of 900 (26%)
            Deaths: 1 this run · 1 all time
              Strangled ×1
              Last: Bob, Strangled (day 1)
            Interiors: Level1Flow ×1 (all time)
            Weather: Rainy ×1 (all time)
            Days: 1 long (all time)
            Time here: 4 h in-game (all time)
            """, output);
    }

    [Fact]
    public void Settings_from_the_file_and_changed_while_running_change_the_panel()
    {
        // The config is written before the process starts, so these three options come from the
        // file. The two `set` commands change further options between the two `show` commands.
        using var p = new ExampleProcess();
        p.Write("BepInEx/config/talvotor.moonhistory.cfg", "[Panel]\nShowTimeSpent = false\nShowLastDeath = false\nShowPastMoonTotals = false\n");
        p.Send(Scripts.Day + """

            show
            set Panel ShowAllTime false
            set Panel ShowShortLine false
            show
            """);
        var output = p.End();
        Assert.DoesNotContain("Time here", output);
        Assert.DoesNotContain("Last: Bob", output);
        Assert.DoesNotContain("Brought back", output);
        // Splitting on the echoed "> show" puts the first panel in index 1 and the second panel in
        // index 2. Index 0 is everything printed before the first `show`.
        var shows = output.Split("> show");
        Assert.Contains("History: 2nd visit", shows[1]);
        Assert.Contains("Weather: Rainy ×1 (all time)", shows[1]);
        Assert.Contains("(no short line)", shows[2]);
        Assert.Contains("Weather: Rainy ×1 (this run)", shows[2]);
        // With ShowAllTime off, the labels switch to "(this run)" and no "all time" text is left
        // anywhere in the second panel.
        Assert.DoesNotContain("all time", shows[2]);
    }

    [Fact]
    public void A_normal_save_counts_challenge_days_apart_and_names_clashing_moons()
    {
        using var p = new ExampleProcess();
        // Challenge days are only recorded after RecordChallengeMoons is turned on. This process
        // writes one challenge day into the folder that the normal session reuses below.
        p.Send("challenge\nset General RecordChallengeMoons true\n" + Scripts.Day);
        p.End();
        var output = ExampleProcess.Run(Scripts.Session + """

            route ModdedLevel 41 Experimentation
            route ExperimentationLevel 41 Experimentation
            show
            """, p.Folder);
        // Two loaded moons are both named 41 Experimentation, so the heading adds the key in
        // parentheses. The challenge visit is left out of the normal history, which says "never
        // landed here", and is counted on its own line.
        Assert.Contains("""
            History: never landed here
            HISTORY · 41 EXPERIMENTATION
              (ExperimentationLevel)
            Never landed here.
              Challenge: 1 visit
            """, output);
    }
}
