using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MoonHistory;

/// <summary>
/// The per-machine all-time log: one visit a line. A later line with the same Id replaces the
/// earlier visit (that is how a fired flag or the host's copy arrives); Load compacts such files.
/// </summary>
internal sealed class VisitLog
{
    internal readonly string PathName;
    internal readonly List<Visit> Visits = new();
    /// <summary>Lines at the last Load that replaced an earlier visit.</summary>
    internal int Duplicates;
    /// <summary>The last Load rewrote the file with one line a visit.</summary>
    internal bool Compacted;
    private readonly bool _keepBackup;
    private readonly Action<string> _warn;

    internal VisitLog(string path, bool keepBackup, Action<string> warn)
    {
        PathName = path;
        _keepBackup = keepBackup;
        _warn = warn;
    }

    internal void Load()
    {
        Visits.Clear();
        Duplicates = 0;
        Compacted = false;
        // No file yet is an empty log.
        if (!File.Exists(PathName)) return;
        var n = 0;
        foreach (var line in File.ReadAllLines(PathName))
        {
            n++;
            if (string.IsNullOrWhiteSpace(line)) continue;
            Visit v;
            try { v = Visit.FromJson(line); }
            catch (Exception ex) { _warn?.Invoke($"visits.jsonl line {n} couldn't be read ({ex.Message}); skipped"); continue; }
            if (v is not null && Put(v)) Duplicates++;
        }
        if (Duplicates == 0) return;
        if (_keepBackup) File.Copy(PathName, PathName + ".bak", true);
        File.WriteAllLines(PathName, Visits.Select(v => v.ToJson()));
        Compacted = true;
    }

    /// <summary>Replaces or appends in memory, and appends the visit's line to the file.</summary>
    internal void Add(Visit v)
    {
        Put(v);
        Directory.CreateDirectory(Path.GetDirectoryName(PathName));
        File.AppendAllText(PathName, v.ToJson() + "\n");
    }

    internal bool Contains(string id) => Visits.Exists(v => v.Id == id);

    /// <summary>True when the visit replaced one with the same Id.</summary>
    private bool Put(Visit v)
    {
        var i = v.Id is null ? -1 : Visits.FindIndex(w => w.Id == v.Id);
        if (i < 0) { Visits.Add(v); return false; }
        Visits[i] = v;
        return true;
    }
}
