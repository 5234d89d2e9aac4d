/*
 * Checks the all-time visit log, kept as one JSON object per line, and the JSON form of visits and
 * run records. Loading skips lines that can't be parsed and lets a later line with the same Id
 * replace the earlier one. When duplicates are found, Load rewrites the file, optionally keeping a
 * backup first. Adding a visit replaces it in memory by Id but only appends to the file, so the
 * file can hold duplicates until the next Load compacts it.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace MoonHistory.Tests;

public class RecordTests
{
    /// <summary>
    /// Each call makes its own temporary directory, so tests running in parallel never share a log
    /// file.
    /// </summary>
    private static string LogFile(params string[] lines)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("visitlog-").FullName, "visits.jsonl");
        File.WriteAllLines(path, lines);
        return path;
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Load_skips_unreadable_lines_and_compacts_replaced_visits(bool keepBackup)
    {
        // This gives four lines: one that isn't JSON and an a-1 that appears twice. Load should
        // keep a-1 and b-2 in first-seen order, and take the Fired value from the later a-1 line.
        var path = LogFile("""{"Id":"a-1","Day":1}""", "not json", """{"Id":"b-2","Day":2}""", """{"Id":"a-1","Day":1,"Fired":true}""");
        var warnings = new List<string>();
        var log = new VisitLog(path, keepBackup, warnings.Add);
        log.Load();

        Assert.Equal(new[] { "a-1", "b-2" }, log.Visits.ConvertAll(v => v.Id));
        Assert.True(log.Visits[0].Fired);
        Assert.Single(warnings);
        Assert.Equal(1, log.Duplicates);
        Assert.True(log.Compacted);
        // Compaction writes back only the two surviving visits. The unreadable line is dropped as
        // well as the duplicate.
        Assert.Equal(2, File.ReadAllLines(path).Length);
        Assert.Equal(keepBackup, File.Exists(path + ".bak"));

        // Loading the compacted file again finds nothing to replace, so it must not rewrite the
        // file a second time.
        log.Load();
        Assert.False(log.Compacted);
        Assert.Equal(2, log.Visits.Count);
    }

    [Fact]
    public void Add_replaces_in_memory_appends_to_the_file_and_a_missing_file_is_empty()
    {
        // Neither the file nor its MoonHistory directory exists yet. Load treats this as an empty
        // log, and Add creates the path.
        var path = Path.Combine(Directory.CreateTempSubdirectory("visitlog-").FullName, "MoonHistory", "visits.jsonl");
        var log = new VisitLog(path, true, null);
        log.Load();
        Assert.Empty(log.Visits);
        log.Add(new Visit { Id = "r-1" });
        log.Add(new Visit { Id = "r-1", Fired = true });
        Assert.True(log.Contains("r-1"));
        Assert.Single(log.Visits);
        // The second Add replaced r-1 in memory but appended a second line to the file. The file
        // now has two lines while Visits has one entry.
        Assert.Equal(2, File.ReadAllLines(path).Length);
    }

    [Fact]
    public void Json_leaves_nulls_out_keeps_Utc_text_and_clones_deeply()
    {
        // Haul is set to 0, unlike the nullable fields left unset, to show that a zero value is
        // still written even though nulls are dropped.
        var v = new Visit { Id = "r-3", MoonKey = "ExperimentationLevel", Utc = "2026-12-16T02:30:00.1234567Z", Haul = 0 };
        v.Deaths.Add(new Death { Name = "Bob", Tag = "VanillaGravity" });
        var json = v.ToJson();
        Assert.DoesNotContain("null", json);
        // UtcTime is read from the Utc text and is never written to the JSON itself.
        Assert.DoesNotContain("UtcTime", json);
        Assert.Contains("\"Haul\":0", json);

        var run = new RunRecord { DaysSeen = 3 };
        run.Put(v);
        var back = RunRecord.FromJson(run.ToJson());
        Assert.Equal((run.RunId, 3), (back.RunId, back.DaysSeen));
        Assert.Equal("2026-12-16T02:30:00.1234567Z", back.Visits[0].Utc);
        // The Utc text survives the round trip character for character, and the parsed UtcTime
        // comes back with Kind Utc, not local.
        Assert.Equal(System.DateTimeKind.Utc, back.Visits[0].UtcTime.Value.Kind);
        // A visit without events keeps Events as null after the round trip, not an empty list.
        Assert.Null(back.Visits[0].Events);

        // Every change to the clone, to a scalar, a nested Death and the Crew list, must leave the
        // original untouched. This shows that Clone copies the collections and the objects in
        // them.
        var clone = v.Clone();
        clone.Fired = true;
        clone.Deaths[0].Name = "Alice";
        clone.Crew.Add("Alice");
        Assert.False(v.Fired);
        Assert.Equal("Bob", v.Deaths[0].Name);
        Assert.Empty(v.Crew);
    }
}
