using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BepInEx;
using HarmonyLib;
using LethalModDataLib.Enums;
using LethalModDataLib.Events;
using LethalModDataLib.Features;
using UnityEngine;

namespace MoonHistory;

/// <summary>
/// This run's history (kept per save file by the host, mirrored by clients) and the per-machine all-time log.
/// A firing closes the run and starts a new one; the all-time log is never wiped by a new run.
/// </summary>
internal static class Store
{
    private const string RunKey = "MoonHistory.Run";
    // Fallbacks: never lose a capture because its end-of-day clean-up never ran,
    // nor a client's record because the host's copy didn't arrive in time.
    private const float HostCommitFallbackSeconds = 20f;
    private const float ClientWaitForHostSeconds = 30f;
    // A firing marks the last committed visit if it was committed this recently.
    private const float FiredWindowSeconds = 600f;

    internal static RunRecord Run = new();
    internal static RunStatus Status = RunStatus.Ok;   // this run's state on THIS machine
    internal static VisitLog AllTime;                   // per machine; NOT tied to the run

    private static string _runFile;                 // host: which save file the run record is keyed to
    private static bool _runIsHosts;                // host: this run's record belongs to this save (may be new)
    private static bool _runBlocked;                // host: the run record exists but couldn't be read; don't write

    internal static bool HostHasMod;                // a MoonHistory host was seen this session
    internal static int Serial => _serial;
    internal static void BumpSerial() => _serial++;
    internal static int AllTimeCount => AllTime is { } a ? a.Visits.Count : 0;
    internal static string AllTimePathShort => AllTime is null ? "(none)" : "BepInEx/MoonHistory/" + Path.GetFileName(AllTime.PathName);
    internal static bool AllTimeOn => AllTime is not null && Cfg.RecordAllTime.Value;

    private enum DayState { Idle, Active, Skipped, Captured }

    private static int _serial;                     // bumped whenever the shown data changes (lazy cache key)
    // Per-visit capture, reset at each landing.
    private static DayState _state = DayState.Idle;
    private static Visit _cur;
    private static SelectableLevel _curLevel;
    private static HashSet<ulong> _beforeIds;
    private static int _quotaStart;
    private static float _realStart;
    private static float? _minutesStart, _minutesEnd;
    private static bool _generated;
    private static int _vanillaHaul;                // the game's collected scrap figure (at a takeoff)
    private static int _dayToken;                   // invalidates host/client fallbacks when a day ends
    private static Visit _lastCommitted;
    /// <summary>
    /// Starts far in the past so the 600-second fired window can't match before any commit:
    /// realtimeSinceStartup minus -10000 is always at least 10000.
    /// </summary>
    private static float _lastCommitTime = -10000f;
    private static readonly Dictionary<string, string> _seenCause = new();

    internal static bool Enabled => Plugin.Ready && Cfg.Enabled.Value && !Safe.Disabled;

    // ---------------------------------------------------------------------------------------------
    // All time (per machine, capped, never wiped by a new run)
    // ---------------------------------------------------------------------------------------------

    internal static void LoadAllTime()
    {
        var dir = Path.Combine(Paths.BepInExRootPath, "MoonHistory");
        AllTime = new VisitLog(Path.Combine(dir, "visits.jsonl"), Cfg.KeepBackup.Value, s => Plugin.Log.LogWarning(s));
        var sw = Stopwatch.StartNew();
        AllTime.Load();
        sw.Stop();
        if (AllTime.Compacted)
            Plugin.Log.LogInfo($"Compacted visits.jsonl: {AllTime.Duplicates} replaced visit line(s) removed" + (Cfg.KeepBackup.Value ? ", old file kept as visits.jsonl.bak" : ""));
        Plugin.Log.LogDebug($"All-time log read in {sw.ElapsedMilliseconds} ms");
        // The all-time list changed, so cached views keyed on the serial are rebuilt.
        _serial++;
    }

    internal static void InitSaveEvents()
    {
        SaveLoadEvents.PostLoadGameEvent += (_, file) => { Safe.Core("OnLoadGame", () => OnLoadGame(file)); };
        // Saves go through the optional box, so a failed write never stops the game's own save.
        SaveLoadEvents.PostSaveGameEvent += (_, file) => { Safe.Optional("OnSaveGame", SaveRun); };
        SaveLoadEvents.PostAutoSaveEvent += (_, file) => { Safe.Optional("OnAutoSave", SaveRun); };
        // Resetting the saved values is the game's firing. It closes the run.
        SaveLoadEvents.PostResetSavedGameValuesEvent += () => { Safe.Core("OnFired", OnFired); };
    }

    // ---- host run record (per save file, kept across sessions) ------------------------------------------

    private static void OnLoadGame(string file)
    {
        // On a client the run comes from the host, never from the save file.
        if (!Game.IsHosting) return;                // a client keeps nothing per save
        LoadRun(file);
    }

    private static void LoadRun(string file)
    {
        string json = null; var blocked = false;
        // A read error blocks writing too, so an unreadable record is never overwritten this
        // session.
        try { json = SaveLoadHandler.LoadData<string>(RunKey, SaveLocation.CurrentSave, null); }
        catch (Exception ex) { Safe.Fail("LoadRun", ex); blocked = true; }
        RunRecord record = null;
        if (!blocked && !string.IsNullOrEmpty(json))
        {
            try { record = RunRecord.FromJson(json); }
            catch (Exception ex)
            {
                // Never overwrite a record we couldn't read: stay in memory only until the file is fixed.
                Plugin.Log.LogWarning($"This run's history in {file} couldn't be read ({ex.Message}); it won't be written this session, to protect it");
                blocked = true;
            }
        }
        // These are set even when the record is blocked, so EnsureHostRun treats the run as loaded
        // and doesn't retry the read on every landing.
        _runBlocked = blocked;
        _runIsHosts = true;
        _runFile = Game.CurrentSaveFile;
        Status = RunStatus.Ok;

        // A blocked record that failed to read still gets an empty run in memory. _runBlocked
        // keeps SaveRun from writing it over the stored one.
        if (record is null) { Run = new RunRecord(); if (!blocked) Plugin.Log.LogInfo($"New run on {file}"); }
        else { Run = record; Plugin.Log.LogInfo($"Loaded this run's history from {file}: {Run.Visits.Count} visit(s), day {Run.DaysSeen}" + (Run.GapDays > 0 ? $", {Run.GapDays} unrecorded day(s)" : "")); }
        _serial++;
    }

    private static void SaveRun()
    {
        // Clients, saves whose record is blocked, and runs not owned by this save are never
        // written.
        if (!Game.IsHosting || !_runIsHosts || _runBlocked || Run is null) return;
        // A run loaded for one save is never written into a different save slot.
        if (_runFile != Game.CurrentSaveFile) return;
        if (!SaveLoadHandler.SaveData(Run.ToJson(), RunKey, SaveLocation.CurrentSave))
            Safe.WarnOnce("SaveRun", "LethalModDataLib couldn't save this run's history (further failures not logged)");
    }

    /// <summary>Host only: is the in-memory run this save's own? If save events didn't line up,
    /// load this save's record now instead of losing it.</summary>
    private static void EnsureHostRun()
    {
        if (_runIsHosts && _runFile == Game.CurrentSaveFile && Run is not null) return;
        Safe.WarnOnce("LateLoad", "This run's history wasn't loaded with the save; loading it now");
        LoadRun(Game.CurrentSaveFile ?? "current save");
    }

    /// <summary>A new day with a gap since the record: stay quiet, count it. A save behind the record: the slot was reset elsewhere, so start from that day.</summary>
    private static void CheckDays(int daysSpent)
    {
        if (daysSpent > Run.DaysSeen)
        {
            if (Run.DaysSeen > 0 || Run.Visits.Count > 0 || daysSpent > 0)
            {
                // For example, a record at day 3 and a save at day 5 add 2 to GapDays.
                var gap = daysSpent - Run.DaysSeen;
                Run.GapDays += gap;
                Plugin.Log.LogInfo($"{gap} day(s) of this run weren't recorded (save is at day {daysSpent}, record at day {Run.DaysSeen})");
            }
            Run.DaysSeen = daysSpent;
            _serial++;
        }
        else if (daysSpent < Run.DaysSeen)
        {
            Plugin.Log.LogInfo($"The save is at day {daysSpent} but this run's history is at day {Run.DaysSeen}: the slot was reset elsewhere, starting a new run");
            // A save behind the record starts a fresh run at the save's day, and clients are told
            // the new run id so their copies follow.
            Run = new RunRecord { DaysSeen = daysSpent };
            Net.SendNewRun(Run.RunId);
            _serial++;
        }
    }

    /// <summary>The crew was fired: the last visit (if committed recently) is marked fired, and a new run starts.</summary>
    private static void OnFired()
    {
        if (!Game.IsHosting) return;
        ResetDay();
        var closedRun = Run?.RunId;
        string firedVisitId = null;
        if (_lastCommitted is not null && Time.realtimeSinceStartup - _lastCommitTime < FiredWindowSeconds && Run is not null)
        {
            _lastCommitted.Fired = true;
            Run.Put(_lastCommitted);
            // Only visits already in the all-time log are re-added. The added line carries the
            // fired flag, and the log's load-time compaction removes the line it replaces.
            if (AllTimeOn && AllTime.Contains(_lastCommitted.Id)) AllTime.Add(_lastCommitted.Clone());
            firedVisitId = _lastCommitted.Id;
        }
        _lastCommitted = null;
        Run = new RunRecord();
        _runIsHosts = true;
        _runFile = Game.CurrentSaveFile;
        // A firing clears the block, so the new empty run is written over a record that couldn't
        // be read.
        _runBlocked = false;
        Status = RunStatus.Ok;
        SaveRun();
        Net.SendFired(firedVisitId, Run.RunId);
        _serial++;
        // Takes the day from the visit id, e.g. "3fa9c2d1-7" gives "7".
        Plugin.Log.LogInfo($"Crew fired: run {Short(closedRun)} closed" + (firedVisitId is null ? "" : $" (day {firedVisitId[(firedVisitId.LastIndexOf('-') + 1)..]} marked fired)") + $", new run {Short(Run.RunId)} started");
    }

    /// <summary>
    /// First 8 characters of an id for log lines, or "?" when there is none.
    /// </summary>
    private static string Short(string id) => string.IsNullOrEmpty(id) ? "?" : id[..Math.Min(8, id.Length)];

    // ---- session (host / server start, and client join) --------------------------------------------------

    internal static void OnSessionStart()
    {
        ResetDay();
        _lastCommitted = null;
        if (Game.IsServer)
        {
            // Only the hosting machine owns a save's run record. A server that isn't hosting keeps
            // the run it has.
            if (Game.IsHosting) EnsureHostRun();
            Status = RunStatus.Ok;
        }
        else
        {
            _runIsHosts = false;
            _runFile = null;
            Run = new RunRecord();
            HostHasMod = false;
            // A client that declines host data goes straight to Off instead of waiting for a sync.
            Status = Cfg.AcceptFromHost.Value ? RunStatus.Waiting : RunStatus.Off;
            Net.StartClientSync();
        }
        _serial++;
    }

    /// <summary>Death scan (host and client): the last cause is remembered per player name.</summary>
    internal static void PollDeaths()
    {
        if (!Enabled || _state != DayState.Active) return;
        var sor = StartOfRound.Instance;
        if (sor == null || sor.allPlayerScripts is null) return;
        foreach (var p in sor.allPlayerScripts)
        {
            if (p == null || !p.isPlayerDead) continue;
            var name = string.IsNullOrEmpty(p.playerUsername) ? "Player" : p.playerUsername;
            // A player is only skipped once a specific cause is known. A vague cause can still be
            // replaced by a later poll.
            if (_seenCause.TryGetValue(name, out var seen) && !Causes.IsVague(seen)) continue;
            var tag = Safe.Optional("CauseTag.Poll", () => Game.CauseTag(p), null);
            if (!string.IsNullOrEmpty(tag)) _seenCause[name] = tag;
        }
    }

    private static void ResetDay()
    {
        _seenCause.Clear();
        _state = DayState.Idle;
        _cur = null; _curLevel = null; _beforeIds = null;
        _generated = false; _minutesStart = _minutesEnd = null;
        _dayToken++;
    }

    // ---------------------------------------------------------------------------------------------
    // Capture (boxed: it can never take the game down)
    // ---------------------------------------------------------------------------------------------

    /// <summary>Server only: a new day's generation is starting.</summary>
    internal static void OnStartGame()
    {
        if (!Enabled || !Game.IsServer) return;
        var sor = StartOfRound.Instance;
        if (sor == null || sor.currentLevel == null) return;
        // A second landing before the last day was committed drops that day.
        if (_state == DayState.Captured)
            Plugin.Log.LogWarning("The previous day was never committed; it's dropped");   // double landing without leaving
        ResetDay();
        Begin(sor, sor.currentLevel);
    }

    /// <summary>Generation done, the level's settings are in force.</summary>
    internal static void OnGenerated()
    {
        if (!Enabled) return;
        var sor = StartOfRound.Instance;
        if (sor == null || sor.currentLevel == null) return;
        // No paired beginning (just joined mid-run, mod added mid-run): start from here.
        if (_state == DayState.Idle || (_state == DayState.Active && _curLevel != sor.currentLevel))
        {
            ResetDay();
            Begin(sor, sor.currentLevel);
        }
        // _generated makes repeated generation events read interior, weather and dilation once per
        // landing.
        if (_state != DayState.Active || _generated) return;
        _generated = true;

        var level = sor.currentLevel;
        if (!_cur.Company)
        {
            _cur.Interior = Safe.Optional("Interior", () => Game.Interior(RoundManager.Instance), null);
            _cur.Weather = Safe.Optional("Weather", () => Game.WeatherName(level), null);
            ReadDilation(level);
        }
        if (level.planetHasTime) _minutesStart = Game.DayMinutes();
    }

    private static void Begin(StartOfRound sor, SelectableLevel level)
    {
        var challenge = sor.isChallengeFile;
        var company = Game.IsCompany(level);
        _curLevel = level;
        if ((challenge && !Cfg.RecordChallengeMoons.Value) || (company && !Cfg.RecordCompany.Value))
        {
            _state = DayState.Skipped;          // settings entry: no visit for this moon
            return;
        }
        var daysSpent = sor.gameStats?.daysSpent ?? 0;
        if (Game.IsServer && Game.IsHosting)
        {
            EnsureHostRun();
            CheckDays(daysSpent);
        }
        var tod = TimeOfDay.Instance;
        _cur = new Visit
        {
            MoonKey = Game.MoonKey(level),
            MoonName = Game.MoonName(level),
            Day = daysSpent + 1,
            Quota = tod != null ? tod.timesFulfilledQuota + 1 : 0,
            Company = company,
            Challenge = challenge,
            Host = Game.IsServer,
        };
        // This is the baseline for the company's Sold figure at takeoff.
        _quotaStart = tod != null ? tod.quotaFulfilled : 0;
        _realStart = Time.realtimeSinceStartup;
        // If this snapshot fails, _beforeIds stays null and the kept-haul calculation later falls
        // back to the game's figure.
        Safe.Optional("ShipBefore", () =>
        {
            var items = Game.ShipScrap();
            _beforeIds = new HashSet<ulong>();
            foreach (var it in items) _beforeIds.Add(it.Id);
            _cur.ShipBefore = HaulMath.Sum(items);
        });
        _state = DayState.Active;
    }

    private static void ReadDilation(SelectableLevel level)
    {
        // Dilation 0 with DayPercent null means not read yet. Either value set means a reading was
        // already taken.
        if (_cur.Dilation != 0 || _cur.DayPercent is not null) return;   // already read
        Safe.Optional("Dilation", () =>
        {
            if (!Game.Dilation(level, out var dil, out var dayMins)) return;
            // DayPercent is only kept alongside a dilation of kind 1 or 2.
            if (dil == 1 || dil == 2) _cur.Dilation = dil;   // other kinds are left out
            if (_cur.Dilation != 0) _cur.DayPercent = dayMins;
        });
    }

    /// <summary>The host's event list for the day has been applied.</summary>
    internal static void OnBcmApplied()
    {
        if (_state != DayState.Active || _cur.Company) return;
        var host = Game.EventsHost();
        if (host is { Count: > 0 }) _cur.Events = host;
    }

    /// <summary>The last landing state: at the ship door, just before the pile is cleared (boxed).</summary>
    internal static void OnShipLeave()
    {
        if (_state != DayState.Active) return;
        // Deaths after the last poll would otherwise be recorded without their best-known cause.
        Safe.Optional("PollDeaths.Leave", PollDeaths);   // last chance to catch death causes
        var level = _curLevel;
        if (!_cur.Company)
        {
            var events = Safe.Optional("Events", () => Game.IsServer ? Game.EventsHost() : Game.EventsClient(), null);
            if (events is { Count: > 0 }) _cur.Events = events;
            var later = Safe.Optional("WeatherLater", () => Game.WeatherName(level), null);
            // WeatherLater is only set when both readings are known and they differ.
            if (!string.IsNullOrEmpty(later) && !string.IsNullOrEmpty(_cur.Weather) && later != _cur.Weather)
                _cur.WeatherLater = later;
            ReadDilation(level);
        }
        // The day clock is read at the door so time after leaving isn't counted in GameMinutes.
        if (level != null && level.planetHasTime) _minutesEnd = Game.DayMinutes();
    }

    /// <summary>The ship lifted off (host: boxed; client: arrived over the network). scrapCollected = the game's own figure.</summary>
    internal static void OnTakeoff(int scrapCollected)
    {
        if (!Enabled) return;
        var sor = StartOfRound.Instance;
        if (sor == null) return;
        if (_state == DayState.Skipped)
        {
            // settings entry: no visit, but the run made it this far today. Days missed before it
            // are checked as at a recorded landing, so a gap still counts.
            if (Game.IsServer && Game.IsHosting && _runIsHosts && sor.gameStats is not null)
            {
                CheckDays(sor.gameStats.daysSpent);
                Run.DaysSeen = Math.Max(Run.DaysSeen, sor.gameStats.daysSpent + 1);
            }
            ResetDay();
            return;
        }
        if (_state != DayState.Active) return;

        var v = _cur;
        // Read the events now if the ship-leave read missed them.
        if (v.Events is null && !v.Company)
        {
            var events = Safe.Optional("Events.Takeoff", () => Game.IsServer ? Game.EventsHost() : Game.EventsClient(), null);
            if (events is { Count: > 0 }) v.Events = events;
        }

        v.Utc = DateTime.UtcNow.ToString("o");
        v.RealSeconds = (int)Math.Round(Time.realtimeSinceStartup - _realStart);
        if (_curLevel != null && _curLevel.planetHasTime)
        {
            var end = _minutesEnd ?? Game.DayMinutes();
            // Minutes run from generation to the ship door, falling back to now if the door
            // reading never came. An end earlier than the start leaves GameMinutes unset.
            if (_minutesStart is not null && end >= _minutesStart) v.GameMinutes = (int)Math.Round(end - _minutesStart.Value);
        }
        Safe.Optional("Crew", () => ReadCrew(sor, v));
        // A team wipe is either the game's flag or every listed crew member dead, e.g. 4 crew and
        // 4 deaths.
        v.Wipe = sor.allPlayersDead || (v.Crew.Count > 0 && v.Deaths.Count == v.Crew.Count);

        // Total scrap on a normal moon (RoundManager.totalScrapValueInLevel); '?' when not applicable.
        if (!v.Company) Safe.Optional("MoonTotal", () =>
        {
            var rm = RoundManager.Instance;
            if (rm != null && rm.totalScrapValueInLevel > 0f) v.MoonTotal = (int)Math.Round(rm.totalScrapValueInLevel);
        });

        // Company buying rate: quota sold that day = quota fulfilled after minus before.
        if (v.Company) Safe.Optional("Sold", () =>
        {
            var tod = TimeOfDay.Instance;
            // Sold is the difference in quotaFulfilled over the day, e.g. 430 after and 130 at
            // landing gives 300. A drop leaves Sold unset.
            if (tod != null && tod.quotaFulfilled >= _quotaStart) v.Sold = tod.quotaFulfilled - _quotaStart;
        });

        if (Game.IsServer) v.LivesAfter = Safe.Optional("StlLives", Game.StlLives, null);

        _vanillaHaul = scrapCollected;
        _state = DayState.Captured;
        var token = _dayToken;               // the end-of-day clean-up died if this doesn't advance
        if (Game.IsServer)
        {
            // The day is marked seen at takeoff, before the commit, so a save made in between
            // doesn't count it as a gap.
            if (Game.IsHosting && _runIsHosts) Run.DaysSeen = Math.Max(Run.DaysSeen, v.Day);
            // If the despawn hook never commits within 20 seconds, the day is committed with the
            // game's own collected figure.
            Runner.After(HostCommitFallbackSeconds, "HostCommitFallback", () =>
            {
                // The clean-up path calls ResetDay, which bumps _dayToken, so a fallback timer for
                // an already committed or replaced day finds a different token and does nothing.
                if (token != _dayToken || _state != DayState.Captured) return;
                Safe.WarnOnce("NoDespawnHook", "The end-of-day clean-up hook didn't run; this visit uses the game's 'collected' figure");
                CommitHost(HaulMath.Vanilla(_vanillaHaul, _cur.ShipBefore ?? 0, _cur.Wipe), "vanilla");
            });
        }
        else
        {
            // Client mirrors the host: accept the host's own record (duplicate echoes are ignored by id).
            if (Cfg.AcceptFromHost.Value && (HostHasMod || Status == RunStatus.Waiting))
                Runner.After(ClientWaitForHostSeconds, "ClientCommitFallback", () =>
                {
                    if (token != _dayToken || _state != DayState.Captured) return;
                    Plugin.Log.LogWarning("The host's record of this day didn't arrive; keeping our own copy in all time");
                    CommitLocal();
                });
            else CommitLocal();
        }
    }

    private static void ReadCrew(StartOfRound sor, Visit v)
    {
        if (sor.allPlayerScripts is null) return;
        foreach (var pl in sor.allPlayerScripts)
        {
            if (pl == null || pl.disconnectedMidGame) continue;
            // A slot that is neither controlled nor dead never held a player this round.
            if (!pl.isPlayerControlled && !pl.isPlayerDead) continue;   // leftover slot that never held anyone
            var name = string.IsNullOrEmpty(pl.playerUsername) ? "Player" : pl.playerUsername;
            v.Crew.Add(name);
            if (!pl.isPlayerDead) continue;
            // Falls back to "VanillaUnknown" when the cause can't be read at takeoff.
            var final = Safe.Optional("CauseTag", () => Game.CauseTag(pl), "VanillaUnknown");
            _seenCause.TryGetValue(name, out var seen);
            var tag = Causes.Pick(seen, final);
            v.Deaths.Add(new Death { Name = name, Tag = tag, Cause = Causes.ShortName(tag) });
        }
    }

    /// <summary>Host only: the scrap left behind is gone, so the haul can be worked out from what stayed on the ship.</summary>
    internal static void OnDespawnProps()
    {
        // Only the server commits here. A client's day was already handled at takeoff.
        if (_state != DayState.Captured || !Game.IsServer) return;   // client: any vanilla haul already recorded stands
        var wipe = _cur.Wipe;

        HaulResult r;
        string method;
        if (_cur.Company)
        {
            // The company building gets no haul. CommitHost skips the haul fields when the visit
            // is a company visit.
            r = default;                 // no haul is shown for the company building
            method = null;
        }
        else if (Cfg.Haul.Value == HaulMethodKind.Vanilla)
        {
            r = HaulMath.Vanilla(_vanillaHaul, _cur.ShipBefore ?? 0, wipe);
            method = "vanilla";
        }
        else
        {
            try
            {
                // Thrown so a missing snapshot goes through the same fallback as any other failure
                // of the kept calculation.
                if (_beforeIds is null) throw new InvalidOperationException("no landing snapshot of the ship");
                r = HaulMath.Kept(_beforeIds, _cur.ShipBefore ?? 0, Game.ShipScrap(), wipe);
                method = "kept";
            }
            catch (Exception ex)
            {
                Safe.WarnOnce("HaulFallback", $"Couldn't work out the kept haul ({ex.Message}); using the game's figure for this visit (further cases not logged)");
                r = HaulMath.Vanilla(_vanillaHaul, _cur.ShipBefore ?? 0, wipe);
                method = "vanilla";
            }
        }
        CommitHost(r, method);
    }

    /// <summary>The one host-side commit path: run record, all time, send to clients.</summary>
    private static void CommitHost(HaulResult r, string method)
    {
        var v = _cur;
        if (!v.Company)
        {
            v.Haul = r.Haul;
            v.HaulMethod = method;
            // ShipAfter is only meaningful for the kept method. The vanilla figure leaves it
            // unset.
            if (method == "kept") v.ShipAfter = r.ShipAfter;
            v.Lost = r.Lost;
        }
        if (Game.IsHosting) EnsureHostRun();
        // The visit id is the run id plus the day, e.g. "3fa9c2d1-7" for day 7. OnFired reads the
        // day back from the text after the last '-'.
        v.Id = Run.RunId + "-" + v.Day;
        Run.Put(v);
        // The recorded day never moves backwards.
        Run.DaysSeen = Math.Max(Run.DaysSeen, v.Day);
        if (AllTimeOn) AllTime.Add(v.Clone());
        Net.SendVisit(v);
        // Remembered so a firing shortly after can mark this visit as fired.
        _lastCommitted = v; _lastCommitTime = Time.realtimeSinceStartup;
        ResetDay();
        _serial++;
        Plugin.Log.LogInfo(Describe(v, "recorded"));
        LogPanel();
    }

    /// <summary>For the log (so bug reports show what a player's panel actually held): the panel's short line, and the full table in Debug.</summary>
    private static void LogPanel()
        => Safe.Optional("LogPanel", () =>
        {
            var s = HistoryApi.ShortLine;
            if (!string.IsNullOrEmpty(s)) Plugin.Log.LogInfo("Panel: " + s);
            var lines = HistoryApi.FullLines;
            if (lines is not null) Plugin.Log.LogDebug("Panel (full):\n  " + string.Join("\n  ", lines));
        });

    /// <summary>Client, nothing received from a host to wait for (or the all-time-only path): commit our own capture locally.</summary>
    private static void CommitLocal()
    {
        var v = _cur;
        if (!v.Company)
        {
            var vanilla = HaulMath.Vanilla(_vanillaHaul, v.ShipBefore ?? 0, v.Wipe);
            v.Haul = vanilla.Haul;
            v.HaulMethod = "vanilla";
            v.Lost = vanilla.Lost;
        }
        v.Host = false;
        // Local ids use the commit time's ticks, so they never collide with a host id of the form
        // run-day.
        v.Id = "local-" + DateTime.UtcNow.Ticks;
        if (AllTimeOn) AllTime.Add(v);
        ResetDay();
        _serial++;
        Plugin.Log.LogInfo(Describe(v, "recorded locally (all time only)"));
    }

    private static string Describe(Visit v, string what)
    {
        var head = $"Day {v.Day} on {v.MoonName} {what}";
        head += v.Company ? (v.Sold is int s ? ": sold " + Fmt.N(s) : "") : $": haul {(v.Haul is int h ? Fmt.N(h) : "?")} ({v.HaulMethod ?? "?"})";
        if (v.Deaths.Count > 0) head += $", {v.Deaths.Count} death(s)";
        if (v.Wipe) head += ", team wipe" + (v.Lost is int l ? $" (lost {Fmt.N(l)})" : "");
        if (v.LivesAfter is int lv) head += $", lives {lv}";
        return head;
    }

    // ---------------------------------------------------------------------------------------------
    // Client: applying the host's record
    // ---------------------------------------------------------------------------------------------

    internal static void OnSnapshot(RunRecord r)
    {
        // A snapshot proves the host runs the mod, even when this client declines to take it.
        HostHasMod = true;
        if (Cfg.AcceptFromHost.Value) { Run = r; _runIsHosts = false; Status = RunStatus.Ok; _serial++; Plugin.Log.LogInfo($"Got this run's history from the host: {r.Visits.Count} visit(s)"); }
    }

    internal static void OnHostVisit(Visit v)
    {
        HostHasMod = true;
        if (v is null || !Cfg.AcceptFromHost.Value) return;
        var local = Game.LocalName;
        // The visit counts as this player's if their name is in the host's crew list, or if this
        // machine holds an uncommitted capture on the same moon.
        var mine = (local is not null && v.Crew is not null && v.Crew.Contains(local)) || (_state == DayState.Captured && _cur is not null && _cur.MoonKey == v.MoonKey);
        // A day this machine's player wasn't part of doesn't go in this machine's all time.
        if (mine)
        {
            // ResetDay here also bumps _dayToken, so the client fallback timer won't commit a
            // second, local copy of the same day.
            if (_state == DayState.Captured) ResetDay();              // the host's record wins over our capture
            if (AllTimeOn) { var c = v.Clone(); c.Host = false; AllTime.Add(c); }
        }
        Run.Put(v);
        // Off stays Off: a client that turned off accepting from the host keeps that state.
        if (Status != RunStatus.Ok && Status != RunStatus.Off) Status = RunStatus.Ok;
        _serial++;
        Plugin.Log.LogInfo(Describe(v, mine ? "received from the host" : "received from the host (not added to all time: not in the crew)"));
        LogPanel();
    }

    internal static void OnHostFired(string visitId, string newRunId)
    {
        HostHasMod = true;
        if (!string.IsNullOrEmpty(visitId))
        {
            foreach (var w in Run.Visits) if (w.Id == visitId) w.Fired = true;
            if (AllTimeOn && AllTime.Contains(visitId))
                foreach (var w in AllTime.Visits) if (w.Id == visitId) { var c = w.Clone(); c.Fired = true; AllTime.Add(c); break; }
        }
        // When the host sent no id, a new one is made here: "N" gives 32 hex digits without
        // dashes.
        if (Cfg.AcceptFromHost.Value) { Run = new RunRecord { RunId = newRunId ?? Guid.NewGuid().ToString("N") }; Status = RunStatus.Ok; }
        _serial++;
        Plugin.Log.LogInfo("Host: crew fired, new run started");
    }

    internal static void OnHostNewRun(string runId)
    {
        HostHasMod = true;
        if (!Cfg.AcceptFromHost.Value) return;
        Run = new RunRecord { RunId = runId ?? Guid.NewGuid().ToString("N") };
        Status = RunStatus.Ok;
        _serial++;
    }

    internal static void OnSyncResult(RunStatus status)
    {
        // A late sync result can't override a run already received or a client that opted out.
        if (Status == RunStatus.Ok || Status == RunStatus.Off) return;
        Status = status;
        _serial++;
        Plugin.Log.LogInfo(status == RunStatus.NoHostMod
            ? "The host doesn't seem to run MoonHistory: recording our own visits to all time only"
            : "Couldn't get this run's history from the host (pieces missing); showing our own all time");
    }

    /// <summary>Host: the current run record, serialised, for a joining client.</summary>
    internal static string SnapshotJson() => Run is not null && _runIsHosts ? Run.ToJson() : null;
}
