using System.Collections.Generic;
using System.Linq;

namespace MoonHistory;

/// <summary>
/// The history panel's text for the moon the ship is at, read by the Day Info panel. Kept until
/// Store.Serial, Cfg.Version or the current level changes, or the ship lands or leaves.
/// </summary>
public static class HistoryApi
{
    private static int _serial = -1, _version = -1;
    private static SelectableLevel _level;
    private static bool _landed;
    private static string _short;
    private static string[] _full;

    /// <summary>Lines.Short for this moon; null when recording or the short line is off, or there is no level.</summary>
    public static string ShortLine { get { Refresh(); return _short; } }

    /// <summary>Lines.Full for this moon; null when recording is off or there is no level.</summary>
    public static string[] FullLines { get { Refresh(); return _full; } }

    private static void Refresh()
    {
        var sor = StartOfRound.Instance;
        var level = sor?.currentLevel;
        var landed = sor != null && sor.shipHasLanded;
        if (_serial == Store.Serial && _version == Cfg.Version && ReferenceEquals(_level, level) && _landed == landed) return;
        _serial = Store.Serial; _version = Cfg.Version; _level = level; _landed = landed;
        _short = null; _full = null;
        if (!Store.Enabled || level == null) return;

        var key = Game.MoonKey(level);
        var name = Game.MoonName(level);
        var loaded = (sor.levels ?? new SelectableLevel[0]).Where(l => l != null).ToList();
        var q = new MoonQuery { Key = key, Name = name, LoadedKeys = loaded.Select(Game.MoonKey).ToList(), Challenge = sor.isChallengeFile };
        var allTimeOn = Store.AllTimeOn;
        var run = SideStats.Build(Store.Run.Visits, q);
        var all = allTimeOn ? SideStats.Build(Store.AllTime.Visits, q) : new SideStats();
        var options = Cfg.Options();
        IEnumerable<Visit> shown = allTimeOn && options.ShowAllTime ? Store.AllTime.Visits : Store.Run.Visits;
        var c = new LineContext
        {
            MoonName = name,
            Company = Game.IsCompany(level),
            Landed = landed,
            NowDay = sor.gameStats is { } stats ? stats.daysSpent + 1 : null,
            GapDays = Store.Run.GapDays,
            Status = Store.Status,
            ChallengeVisits = sor.isChallengeFile ? 0 : shown.Count(v => v.Challenge && q.SameMoon(v)),
            ClashKey = loaded.Any(l => l != level && Game.MoonName(l) == name) ? key : null,
            AllTimeOn = allTimeOn,
            Options = options,
        };
        _full = Lines.Full(run, all, c);
        if (Cfg.ShowShortLine.Value) _short = Lines.Short(run, all, c);
    }
}
