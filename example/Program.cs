// The host's part: creates the plugin as the loader does, runs the engine's frame loop, and plays
// the game's events from a script, one a line (standard input when no file is given). The README
// lists the commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using BrutalCompanyMinus.Minus;
using DunGen.Graph;
using GameNetcodeStuff;
using LethalModDataLib.Events;
using LethalNetworkAPI;
using MoonHistory;
using SimpleTeamLives;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Reads a script of commands one line at a time and plays them as game events. Most commands
/// change a game object directly. The game's objects are made only by Main and by the start, route,
/// scrap and crew commands.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Created once in Main. The set command reaches the plugin's settings through its Config.
    /// </summary>
    private static Plugin _plugin;
    /// <summary>
    /// Day, challenge flag and crew are kept here so they can be given before start. The start
    /// command copies them onto the new StartOfRound, and the same commands given after start also
    /// write through to it.
    /// </summary>
    private static int _day;
    private static bool _challenge;
    private static string[] _crew = new string[0];
    /// <summary>
    /// Ids for pieces made by the scrap command. They count up from 1000, so each piece in one
    /// process gets its own id.
    /// </summary>
    private static ulong _nextItemId = 1000;
    /// <summary>
    /// Moons keyed by the first word after route. Routing to the same key again returns the same
    /// level, with the weather and day speed set on it before.
    /// </summary>
    private static readonly Dictionary<string, SelectableLevel> Levels = new Dictionary<string, SelectableLevel>();

    /// <summary>
    /// These three throw InvalidOperationException. Main reports it as "can't do that" and reads
    /// on, so a command given too early is refused without ending the script.
    /// </summary>
    private static StartOfRound Sor => StartOfRound.Instance ?? throw new InvalidOperationException("start the session first (start)");
    /// <summary>
    /// False before host or join, so land and takeoff then skip their server-only steps.
    /// </summary>
    private static bool IsServer => NetworkManager.Singleton is { IsServer: true };
    private static SelectableLevel Level => Sor.currentLevel ?? throw new InvalidOperationException("route to a moon first (route)");

    /// <summary>
    /// Lines are trimmed, and blank ones and lines starting with # are skipped. Each command is
    /// echoed with "&gt; " before it runs. Only format, argument, index and invalid-operation
    /// errors are caught; any other exception ends the program.
    /// </summary>
    private static void Main(string[] args)
    {
        _plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        var systems = new GameObject("Systems");
        systems.AddComponent<RoundManager>();
        systems.AddComponent<TimeOfDay>();
        systems.AddComponent<HUDManager>();
        Loop.RunFrame();
        using var input = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
        string line;
        while ((line = input.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            // Words are split on spaces with empty ones dropped, so a run of spaces counts as one.
            // A command missing a word fails with IndexOutOfRangeException, which is reported
            // below.
            try { Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
            catch (FormatException) { Console.WriteLine("bad number: " + line); }
            catch (Exception ex) when (ex is InvalidOperationException || ex is ArgumentException || ex is IndexOutOfRangeException)
            { Console.WriteLine("can't do that: " + ex.Message); }
            // One frame runs after every line, even a refused one.
            Loop.RunFrame();
        }
    }

    /// <summary>
    /// Rest joins the words from an index with single spaces, so a name such as "41
    /// Experimentation" can hold spaces. Int reads a word with the invariant culture; text that
    /// isn't a number throws FormatException.
    /// </summary>
    private static void Run(string[] w)
    {
        string Rest(int from) => string.Join(" ", w.Skip(from));
        int Int(int i) => int.Parse(w[i], CultureInfo.InvariantCulture);
        var gnm = GameNetworkManager.Instance;
        switch (w[0])
        {
            // The load event is raised here with the challenge flag as it stands, so challenge
            // must come before host. "host save1" hosts with no listener; "host save1 7777" also
            // listens on that port.
            case "host":
                NetworkManager.Singleton = new NetworkManager { IsServer = true };
                gnm.isHostingGame = true;
                gnm.currentSaveFileName = w[1];
                if (w.Length > 2) Link.Host(Int(2));
                Console.WriteLine("hosting " + w[1] + (w.Length > 2 ? " on 127.0.0.1:" + w[2] : ""));
                SaveLoadEvents.RaiseLoad(_challenge, w[1]);
                break;
            case "join":
                NetworkManager.Singleton = new NetworkManager { IsServer = false };
                gnm.isHostingGame = false;
                // The joining player's controller becomes the local one. Player hands the same
                // object back when crew names that player, so it ends up in the crew list.
                gnm.localPlayerController = Player(w[1]);
                Console.WriteLine(Link.Join(Int(2)) ? "joined 127.0.0.1:" + w[2] + " as " + w[1] : "nothing listens on 127.0.0.1:" + w[2]);
                break;
            case "challenge": _challenge = true; if (StartOfRound.Instance != null) Sor.isChallengeFile = true; break;
            case "day": _day = Int(1); if (StartOfRound.Instance != null) Sor.gameStats.daysSpent = _day; break;
            case "crew": _crew = w.Skip(1).ToArray(); if (StartOfRound.Instance != null) Sor.allPlayerScripts = _crew.Select(Player).ToArray(); break;
            case "mods": Mods.Load(); Console.WriteLine("optional mods loaded"); break;
            case "set":
                // The rest of the line, rejoined, is the text parsed into the setting. An unknown
                // section and key gives ArgumentException.
                var entry = _plugin.Config[w[1], w[2]] ?? throw new ArgumentException("no setting " + w[1] + "." + w[2]);
                entry.SetSerializedValue(Rest(3));
                break;
            case "start":
                // Takes the day, challenge flag and crew set earlier. A second start makes another
                // StartOfRound.
                var sor = new GameObject("StartOfRound").AddComponent<StartOfRound>();
                sor.gameStats.daysSpent = _day;
                sor.isChallengeFile = _challenge;
                sor.allPlayerScripts = _crew.Select(Player).ToArray();
                break;
            case "route":
                // A key seen for the first time makes a new level whose planet name is the words
                // after it: "route ExperimentationLevel 41 Experimentation" names it "41
                // Experimentation". Only CompanyBuildingLevel gets the CompanyBuilding scene and
                // no clock.
                if (!Levels.TryGetValue(w[1], out var level))
                {
                    var company = w[1] == "CompanyBuildingLevel";
                    Levels[w[1]] = level = new SelectableLevel { name = w[1], PlanetName = Rest(2), sceneName = company ? "CompanyBuilding" : w[1], planetHasTime = !company };
                    Sor.levels = Levels.Values.ToArray();
                }
                Sor.currentLevel = level;
                break;
            // Case is ignored, and an unknown weather name throws ArgumentException.
            case "weather": Level.currentWeather = Enum.Parse<LevelWeatherType>(w[1], true); break;
            case "interior": RoundManager.Instance.dungeonGenerator.Generator.DungeonFlow = new DungeonFlow { name = Rest(1) }; break;
            case "dayspeed": Level.DaySpeedMultiplier = float.Parse(w[1], CultureInfo.InvariantCulture); break;
            case "clock":
                if (w[1] == "none") Level.planetHasTime = false;
                else TimeOfDay.Instance.normalizedTimeOfDay = Int(1) / (TimeOfDay.Instance.numberOfHours * 60f);
                break;
            case "total": RoundManager.Instance.totalScrapValueInLevel = Int(1); break;
            // Need runs first, so no name reaches the mods' types before mods. Names are split on
            // commas and trimmed, and empty ones are dropped.
            case "events": Mods.Need(); Mods.Events(Rest(1).Split(',').Select(e => e.Trim()).Where(e => e.Length > 0)); break;
            case "lives": Mods.Need(); Mods.Lives(Int(1)); break;
            case "scrap":
                var item = new GameObject("scrap").AddComponent<GrabbableObject>();
                item.itemProperties = new Item { isScrap = true };
                item.NetworkObjectId = _nextItemId++;
                item.scrapValue = Int(1);
                // Only the exact third word "ship" puts the piece on the ship.
                item.isInShipRoom = w.Length > 2 && w[2] == "ship";
                break;
            case "carry":
                // The first piece still outside the ship with the given value is moved in.
                var carried = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().FirstOrDefault(g => !g.isInShipRoom && g.scrapValue == Int(1))
                              ?? throw new ArgumentException("no scrap of that value in the level");
                carried.isInShipRoom = true;
                break;
            case "land":
                // Only the server starts the game and applies the mods' events. The client RPC and
                // the landing flag happen on both sides.
                if (IsServer) { Sor.StartGame(); if (Mods.Loaded) Mods.Apply(); }
                RoundManager.Instance.FinishGeneratingNewLevelClientRpc();
                Sor.shipHasLanded = true;
                break;
            case "die":
                var dead = Sor.allPlayerScripts.FirstOrDefault(p => p.playerUsername == w[1]) ?? throw new ArgumentException("no crew member " + w[1]);
                // The cause is parsed ignoring case and defaults to Unknown. allPlayersDead
                // becomes true only once every crew member is dead.
                dead.causeOfDeath = Enum.Parse<CauseOfDeath>(w.Length > 2 ? w[2] : "Unknown", true);
                dead.isPlayerDead = true;
                Sor.allPlayersDead = Sor.allPlayerScripts.All(p => p.isPlayerDead);
                break;
            case "leave": Sor.ShipLeave(); break;
            case "takeoff":
                _ = Level; // EndOfGame reads the moon: refused before any route
                // The word after takeoff is the scrap collected, and the crew's size is passed as
                // the number of connected players. The iterator is drained on the spot, so the
                // whole end of day, including its steps after the first yield, runs within this
                // command.
                var end = Sor.EndOfGame(0, Sor.allPlayerScripts.Length, Int(1));
                while (end.MoveNext()) { }
                // On a wipe all scrap is destroyed; otherwise only what isn't on the ship.
                if (IsServer) RoundManager.Instance.DespawnPropsAtEndOfRound(Sor.allPlayersDead);
                // The next day: the crew is back, the next moon's scrap isn't counted yet.
                foreach (var p in Sor.allPlayerScripts) p.isPlayerDead = false;
                Sor.allPlayersDead = false;
                RoundManager.Instance.totalScrapValueInLevel = 0;
                break;
            case "quota": TimeOfDay.Instance.quotaFulfilled = Int(1); break;
            case "wait":
                // Runs frames for the given seconds of real time, about every 10 ms, so timers
                // that run on frames can fire during the wait.
                var until = Time.realtimeSinceStartup + float.Parse(w[1], CultureInfo.InvariantCulture);
                while (Time.realtimeSinceStartup < until) { Loop.RunFrame(); Thread.Sleep(10); }
                break;
            // Uses the challenge flag and save name as they are now.
            case "save": SaveLoadEvents.RaiseSave(_challenge, gnm.currentSaveFileName); break;
            case "fire":
                Sor.gameStats.daysSpent = 0;
                // Days, quota and times fulfilled are zeroed before the reset event is raised.
                TimeOfDay.Instance.quotaFulfilled = TimeOfDay.Instance.timesFulfilledQuota = 0;
                SaveLoadEvents.RaiseReset();
                break;
            case "show":
                // Placeholders are printed when the history has nothing to show.
                Console.WriteLine(HistoryApi.ShortLine ?? "(no short line)");
                foreach (var l in HistoryApi.FullLines ?? new[] { "(no panel)" }) Console.WriteLine(l);
                break;
            default: Console.WriteLine("unknown command: " + w[0]); break;
        }
    }

    /// <summary>
    /// Returns the local controller when the name matches, so a joined player is one object
    /// everywhere. Any other name gets a new controlled player on each call, so a crew command
    /// after start replaces everyone else's objects.
    /// </summary>
    private static PlayerControllerB Player(string name)
    {
        if (GameNetworkManager.Instance.localPlayerController is { } local && local.playerUsername == name) return local;
        var p = new GameObject(name).AddComponent<PlayerControllerB>();
        p.playerUsername = name;
        p.isPlayerControlled = true;
        return p;
    }

    /// <summary>The optional mods' stand-ins: their assembly loads only when these run.</summary>
    private static class Mods
    {
        /// <summary>
        /// Set only by Load. Land reads it to decide whether to apply the events.
        /// </summary>
        internal static bool Loaded;

        /// <summary>
        /// Starts from no events and zero lives, so nothing left over from before carries in.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Load() { EventManager.currentEvents.Clear(); TeamLives.Lives = 0; Loaded = true; }

        /// <summary>Refuses before a method that names the mods' types is compiled, which would load them.</summary>
        internal static void Need() { if (!Loaded) throw new InvalidOperationException("load the optional mods first (mods)"); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Events(IEnumerable<string> names)
        {
            // One event per name, in the order given.
            EventManager.currentEvents = names.Select(n => new MEvent(n)).ToList();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Lives(int lives)
        {
            TeamLives.Lives = lives;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Apply() => EventManager.ApplyEvents();
    }
}
