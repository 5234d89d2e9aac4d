/*
 * Calls the rule classes directly, without the example process. It covers haul arithmetic over
 * ship scrap, death-cause naming and its override table, splitting and reassembling chunked text,
 * matching visits to a moon, the statistics built from a list of visits, and the short and full
 * panel lines drawn from those statistics. The panel lines get a SideStats for this run and
 * another for all time, plus a LineContext that holds the run status and the options. The
 * overrides test restores an empty override table at the end so later calls see the default names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace MoonHistory.Tests;

/// <summary>The rules the jobs rest on, called directly. One class, so Causes' table isn't shared between threads.</summary>
public class RuleTests
{
    /// <summary>
    /// Builds a visit at noon UTC on the given day of the month. `day` must be a valid day of that
    /// month, so a day of 0 would throw.
    /// </summary>
    private static Visit V(int day, int? haul = null, string key = "ExperimentationLevel", string name = "41 Experimentation") => new()
    {
        Day = day, Haul = haul, MoonKey = key, MoonName = name, Utc = new DateTime(2026, 12, day, 12, 0, 0, DateTimeKind.Utc).ToString("o"),
    };

    [Fact]
    public void HaulMath_counts_new_scrap_once_and_works_out_a_wipes_loss()
    {
        var after = new[] { new ScrapItem(1, 100), new ScrapItem(2, 50), new ScrapItem(2, 50), new ScrapItem(3, 30) };
        // The ship held item 1 worth 100 before landing. Afterwards there are items 1, 2 (listed
        // twice) and 3. The new items 2 and 3 give a haul of 50 + 30 = 80, and the ship ends at
        // 100 + 50 + 30 = 180, with the repeated item 2 counted once.
        var kept = HaulMath.Kept(new HashSet<ulong> { 1 }, 100, after, false);
        Assert.Equal((80, 180, 0), (kept.Haul, kept.ShipAfter, kept.Lost));
        // With no set of scrap from before landing, every item counts as new, so the haul is 180.
        Assert.Equal(180, HaulMath.Kept(null, 0, after, false).Haul);
        // Here the ship had 500 and items 1 and 9 before a wipe, and afterwards holds only item 1
        // (100) plus the new item 4 (200). The haul is the new 200, the ship ends at 300, and the
        // loss is 500 − 100 = 400.
        var wiped = HaulMath.Kept(new HashSet<ulong> { 1, 9 }, 500, new[] { new ScrapItem(4, 200), new ScrapItem(1, 100) }, true);
        Assert.Equal((200, 300, 400), (wiped.Haul, wiped.ShipAfter, wiped.Lost));
        // A negative vanilla figure gives a haul of 0. A wipe loses the full 120, but without a
        // wipe nothing is lost.
        Assert.Equal((0, 120), (HaulMath.Vanilla(-5, 120, true).Haul, HaulMath.Vanilla(-5, 120, true).Lost));
        Assert.Equal(0, HaulMath.Vanilla(70, 120, false).Lost);
    }

    [Fact]
    public void Causes_name_tags_take_overrides_and_prefer_a_specific_cause()
    {
        // Short names drop the "vanilla" and "DeathEnemy" prefixes regardless of case and split
        // camel case. A tag with no known prefix is returned unchanged.
        Assert.Equal("Strangled", Causes.ShortName("vanillastrangulation"));
        Assert.Equal("Baboon Hawk", Causes.ShortName("DeathEnemyBaboonHawk"));
        Assert.Equal("Deathly", Causes.ShortName("Deathly"));
        // Acronym runs, double underscores and digit runs each become their own word.
        Assert.Equal("HTTP Server Level 2", Causes.SplitCamel("HTTPServer__Level2"));
        // Pick prefers a specific cause over VanillaUnknown whichever side it is on. When both are
        // specific, the first wins, and when both are empty the result is VanillaUnknown.
        Assert.Equal("VanillaGravity", Causes.Pick("VanillaUnknown", "VanillaGravity"));
        Assert.Equal("VanillaBlast", Causes.Pick("VanillaBlast", "VanillaGravity"));
        Assert.Equal("VanillaUnknown", Causes.Pick(null, ""));
        try
        {
            // Comments, blank lines, an empty key and an empty value are skipped, which leaves 3
            // accepted lines. Keys are trimmed and matched regardless of case, and only the first
            // '=' splits, so the value keeps "Boom=Bang". The later VanillaGravity line replaces
            // the earlier one.
            Assert.Equal(3, Causes.LoadOverrides(new[] { "# comment", "", "VanillaGravity=Fell", "vanillablast = Boom=Bang", "=x", "NoValue=", "VanillaGravity=Fell down" }));
            Assert.Equal("Fell down", Causes.ShortName("VanillaGravity"));
            Assert.Equal("Boom=Bang", Causes.ShortName("VanillaBlast"));
            // Loading again replaces the whole table rather than merging with it, so
            // VanillaGravity falls back to its default name.
            Causes.LoadOverrides(new[] { "VanillaBlast=Boom" });
            Assert.Equal("Gravity", Causes.ShortName("VanillaGravity"));
        }
        finally { Causes.LoadOverrides(Array.Empty<string>()); }
    }

    [Fact]
    public void Chunks_round_trip_in_pieces_and_the_assembler_waits_for_every_piece()
    {
        // 3000 repeated entries give text long enough to span several pieces after Pack.
        var text = string.Concat(Enumerable.Range(0, 3000).Select(i => "visit " + i + " · ")) + Guid.NewGuid();
        var pieces = Chunks.Split(Chunks.Pack(text), 100);
        Assert.True(pieces.Count > 2);
        Assert.All(pieces.Take(pieces.Count - 1), p => Assert.Equal(100, p.Length));
        // Empty text still gives one empty piece, so the receiving side always has at least one
        // piece to wait for.
        Assert.Equal(new[] { "" }, Chunks.Split(""));

        var a = new ChunkAssembler();
        // An index equal to the piece count is out of range. The assembler rejects it without
        // starting a transfer.
        Assert.Null(a.Add("x", pieces.Count, pieces.Count, "bad index"));
        Assert.False(a.Started);
        // A stray first piece under an older transfer id must not mix into the newer transfer that
        // follows.
        Assert.Null(a.Add("old", 0, pieces.Count, pieces[0]));
        string done = null;
        // Pieces arrive in reverse order. Add returns null until every index of the "new" transfer
        // has arrived, and sending index 1 twice neither completes the transfer early nor breaks
        // it.
        for (var i = pieces.Count - 1; i >= 0; i--)
        {
            Assert.Null(done);
            done = a.Add("new", i, pieces.Count, pieces[i]);
            if (i == 1) Assert.Null(a.Add("new", 1, pieces.Count, pieces[1]));
        }
        Assert.Equal(text, Chunks.Unpack(done));
        // Once a transfer is complete the assembler is idle again, ready for the next transfer.
        Assert.False(a.Started);
    }

    [Fact]
    public void MoonQuery_falls_back_to_the_name_only_for_keys_no_longer_loaded()
    {
        // The key is matched first. The visit's moon name is used only when the visit's key is not
        // among LoadedKeys, meaning that moon is no longer loaded.
        var q = new MoonQuery { Key = "ExperimentationLevel", Name = "41 Experimentation", LoadedKeys = new[] { "ExperimentationLevel", "ModdedLevel" } };
        Assert.True(q.Matches(V(1)));
        Assert.True(q.Matches(V(1, key: "OldKey")));
        // ModdedLevel is still loaded, so its visit never falls back to the name, even though both
        // moons are named 41 Experimentation.
        Assert.False(q.Matches(V(1, key: "ModdedLevel")));
        Assert.False(q.Matches(V(1, key: "OldKey", name: "Other")));
        var challenge = V(1);
        challenge.Challenge = true;
        // Challenge visits are excluded from Matches but still count as the same moon through
        // SameMoon. The panel relies on this to show them on their own line.
        Assert.False(q.Matches(challenge));
        Assert.True(q.SameMoon(challenge));
        // Without LoadedKeys there is nothing to show that the old key was unloaded, so the name
        // fallback is off.
        Assert.False(new MoonQuery { Key = "ExperimentationLevel", Name = "41 Experimentation" }.Matches(V(1, key: "OldKey")));
    }

    [Fact]
    public void SideStats_keep_the_first_best_and_count_company_days_apart()
    {
        var zero = V(1, 0);
        var company = V(2, 999);
        company.Company = true;
        company.Sold = 300;
        var wipeLife = V(3, 50);
        wipeLife.Wipe = true;
        wipeLife.LivesAfter = 1;
        var wipeFired = V(4, 50);
        wipeFired.Wipe = true;
        wipeFired.LivesAfter = 0;
        wipeFired.Fired = true;
        wipeFired.Deaths.Add(new Death { Name = "Bob", Cause = "Fell" });
        wipeFired.Deaths.Add(new Death { Name = "Alice" });
        // Company days are left out of the haul figures, so three hauls remain: (0 + 50 + 50) / 3
        // = 33 in integer division. The first visit that reaches the best of 50 is kept as
        // BestVisit. Of the two wipes, the one with lives left counts as costing a life, and the
        // fired one counts as ending the run.
        var s = SideStats.Build(new[] { zero, company, wipeLife, wipeFired }, null);
        Assert.Equal((4, 3, 33, 50), (s.Count, s.HaulCount, s.AvgHaul, s.Best));
        Assert.Same(wipeLife, s.BestVisit);
        Assert.Equal((1, 300), (s.SoldCount, s.SoldSum));
        Assert.Equal((2, 1, 1), (s.Wipes, s.WipesCostLife, s.WipesEndedRun));
        Assert.Equal("Alice", s.LastDeath.Name);
        Assert.Same(wipeFired, s.Last);
        // A death with no cause is counted as Unknown, and the last death added becomes LastDeath.
        Assert.Equal(new[] { "Fell", "Unknown" }, s.Causes.Select(c => c.Key));
        // When only company days exist there is no haul, and Best is −1.
        Assert.Equal(-1, SideStats.Build(new[] { company }, null).Best);
        // Equal counts are ordered by key regardless of case.
        Assert.Equal(new[] { "a", "B", "c" }, SideStats.Sorted(new Dictionary<string, int> { ["c"] = 1, ["B"] = 1, ["a"] = 1 }).Select(kv => kv.Key));
    }

    [Fact]
    public void Short_line_follows_the_runs_status()
    {
        var run = SideStats.Build(new[] { V(1, 100), V(2, 300) }, null);
        var none = new SideStats();
        // A waiting status replaces the whole line, whatever the statistics say.
        Assert.Equal("History: waiting for host", Lines.Short(run, run, new LineContext { Status = RunStatus.Waiting }));
        // Two visits this run make the next landing the 3rd visit, with avg (100 + 300) / 2 = 200.
        Assert.Equal("History: 3rd visit · avg 200 · best 300", Lines.Short(run, run, new LineContext()));
        // With no visits this run, a sync failure or a first landing falls back to the all-time
        // totals. When all-time display is off, the line reads "never landed here" instead.
        Assert.Equal("History: couldn't sync · all time 2 visits, avg 200", Lines.Short(none, run, new LineContext { Status = RunStatus.SyncFailed }));
        Assert.Equal("History: first time this run · all time 2 visits, avg 200", Lines.Short(none, run, new LineContext()));
        Assert.Equal("History: never landed here", Lines.Short(none, run, new LineContext { AllTimeOn = false, Status = RunStatus.NoHostMod, Landed = true }));
        Assert.Equal("History: first visit", Lines.Short(none, none, new LineContext { Landed = true }));
        var deaths = V(3, 100);
        foreach (var cause in new[] { "Crushing", "Gravity", "Mauling" })
            deaths.Deaths.Add(new Death { Name = "X", Cause = cause });
        // With three deaths, the line names the first cause in alphabetical order and folds the
        // other two into "+2".
        Assert.Equal("History: 2nd visit · avg 100 · best 100 · 3 deaths (Crushing +2)",
            Lines.Short(SideStats.Build(new[] { deaths }, null), none, new LineContext()));
    }

    [Fact]
    public void Full_page_fits_its_lines_and_counts_days()
    {
        var visits = new[] { V(1, 100), V(5, 300) };
        visits[1].Interior = "Level1Flow";
        visits[0].Events = new[] { "Rainy", "Stormy", "Foggy", "Eclipsed", "Flooded" }.Select(w => w + " event with a long name").ToList();
        var stats = SideStats.Build(visits, null);
        // The last visit is day 5 and the current day is 6, so the visit was "1 day ago". GapDays
        // gives the closing line about unrecorded days.
        var page = Lines.Full(stats, stats, new LineContext { MoonName = "41 Experimentation", NowDay = 6, GapDays = 1, Options = new LineOptions { MaxListItems = 12 } });
        Assert.Equal("HISTORY · 41 EXPERIMENTATION", page[0]);
        Assert.Equal("Visits: 2 this run · 2 all time · last: day 5, quota 0 (1 day ago)", page[1]);
        // The five long event names don't fit within MaxWidth, so the list is cut short and ends
        // with a "more" count rather than overflowing the line.
        Assert.All(page, l => Assert.True(l.Length <= Lines.MaxWidth, l));
        Assert.Contains(page, l => l.StartsWith("Events: ") && l.EndsWith(" more (all time)"));
        Assert.Equal("  1 day of this run wasn't recorded", page[^1]);
        // With these arguments only the top entry is listed, and b is folded into "+1 more".
        Assert.Equal("a ×3 · +1 more", Lines.ListText(new List<KeyValuePair<string, int>> { new("a", 3), new("b", 1) }, 0, 70));
    }
}
