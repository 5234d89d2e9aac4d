using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MoonHistory;

/// <summary>This run's state on this machine, as the panel shows it.</summary>
public enum RunStatus
{
    Ok,
    /// <summary>Client: asked the host for this run's record, no answer yet.</summary>
    Waiting,
    NoHostMod,
    /// <summary>The host runs the mod, but its snapshot never completed.</summary>
    SyncFailed,
    /// <summary>Client: AcceptFromHost is off.</summary>
    Off,
}

/// <summary>One run (from a new save or a firing to the next firing): its visits and the days seen.</summary>
public sealed class RunRecord
{
    public string RunId = Guid.NewGuid().ToString("N");
    /// <summary>The last day this run's record knows of.</summary>
    public int DaysSeen;
    /// <summary>Days of this run that weren't recorded.</summary>
    public int GapDays;
    public List<Visit> Visits = new();

    /// <summary>Replaces the visit with the same Id, or appends it.</summary>
    public void Put(Visit v)
    {
        var i = Visits.FindIndex(w => w.Id == v.Id);
        if (i >= 0) Visits[i] = v;
        else Visits.Add(v);
    }

    public string ToJson() => JsonConvert.SerializeObject(this, Visit.Json);

    public static RunRecord FromJson(string json) => JsonConvert.DeserializeObject<RunRecord>(json, Visit.Json);
}
