/*
 * Starts the plugin: Awake runs each startup stage through Step in a fixed order, logs the failure
 * of any stage, and disables the mod only for the config or game-hook stages. Cfg binds every
 * setting and counts changes in Version. Runner is a hidden object that survives scene loads. It
 * polls Store for deaths once per real second and runs the delayed jobs that Net schedules. Ready
 * turns true once Awake has been through all its steps, whether or not each one succeeded.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MoonHistory
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("LethalNetworkAPI", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("MaxWasUnavailable.LethalModDataLib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id when the game hooks are applied.
        /// </summary>
        public const string Guid = "talvotor.moonhistory";
        public const string Name = "MoonHistory";
        public const string Version = "1.0.1";
        internal static ManualLogSource Log;
        internal static bool Ready;
        internal static string PluginDir;

        private void Awake()
        {
            Log = Logger;
            // The folder holding the dll; LoadCauses looks for the override file here.
            PluginDir = Path.GetDirectoryName(Info.Location);
            // Config comes first because later stages and the final log line read Cfg values.
            Step("config", () => Cfg.Init(Config));
            Step("causes table", LoadCauses);
            Step("all-time log", Store.LoadAllTime);
            Step("networking", Net.Init);
            Step("save hooks", Store.InitSaveEvents);
            Step("game hooks", () => Patches.Apply(new Harmony(Guid)));
            Step("runner", () =>
            {
                var go = new GameObject("MoonHistoryRunner");
                // HideAndDontSave together with DontDestroyOnLoad keeps the object, and its
                // coroutines, alive across scene changes.
                go.hideFlags = HideFlags.HideAndDontSave;
                DontDestroyOnLoad(go);
                // Until this is set, Runner.After runs jobs at once instead of delaying them.
                Runner.Instance = go.AddComponent<Runner>();
            });
            Ready = true;
            // Enabled = false is reported first, even if Safe has also disabled the mod.
            if (!Cfg.Enabled.Value)
                Log.LogInfo(Name + " " + Version + " loaded but Enabled = false: nothing is recorded");
            else if (Safe.Disabled)
                Log.LogWarning(Name + " " + Version + " loaded but is OFF: " + Safe.DisabledReason);
            else Log.LogInfo(Name + " " + Version + " loaded: " + Store.AllTimeCount + " all-time visits in " + Store.AllTimePathShort +
                             ", haul method " + Cfg.Haul.Value + ", " + Patches.Applied + "/" + Patches.Wanted + " hooks");
        }

        private static void LoadCauses()
        {
            var path = Path.Combine(PluginDir ?? "", "MoonHistory-causes.txt");
            // A missing file leaves the built-in cause names in place.
            if (!File.Exists(path)) return;      // optional
            // The count is accepted lines only, not the size of the resulting table.
            var count = Causes.LoadOverrides(File.ReadAllLines(path));
            Log.LogInfo("Read " + count + " cause names from MoonHistory-causes.txt");
        }

        private static void Step(string name, Action action)
        {
            try { action(); }
            catch (Exception ex)
            {
                Safe.Fail("Startup." + name, ex);
                // Matches the exact stage names used in Awake. A failure in any other stage is
                // only recorded and the rest still run.
                if (name == "game hooks" || name == "config") Safe.Disable("startup failed at " + name);
            }
        }
    }

    /// <summary>How a day's haul is worked out: see the HaulMethod setting.</summary>
    public enum HaulMethodKind { Kept, Vanilla }

    internal static class Cfg
    {
        /// <summary>
        /// All entries stay null until Init binds them.
        /// </summary>
        internal static ConfigEntry<bool> Enabled, RecordAllTime, RecordChallengeMoons, RecordCompany;
        internal static ConfigEntry<HaulMethodKind> Haul;
        internal static ConfigEntry<bool> ShowShortLine, ShowAllTime, ShowTimeSpent, ShowLastDeath, ShowPastMoonTotals;
        internal static ConfigEntry<int> MaxListItems;
        internal static ConfigEntry<bool> SendToClients, AcceptFromHost;
        internal static ConfigEntry<bool> KeepBackup;
        /// <summary>
        /// Any setting change in this config file increments it, so a reader can compare a stored
        /// copy to tell whether settings moved since it last looked.
        /// </summary>
        internal static int Version;      // bumped on every setting change

        internal static void Init(ConfigFile c)
        {
            Enabled = c.Bind("General", "Enabled", true, "Off: records nothing and the panel shows no history.");
            RecordAllTime = c.Bind("General", "RecordAllTime", true, "Keep the per-profile all-time log (BepInEx/MoonHistory/visits.jsonl).");
            RecordChallengeMoons = c.Bind("General", "RecordChallengeMoons", false, "Record challenge-moon days. They're kept apart from normal moons either way. Host's setting decides the run record.");
            RecordCompany = c.Bind("General", "RecordCompany", true, "Count Company visits and sales.");
            Haul = c.Bind("Haul", "HaulMethod", HaulMethodKind.Kept, "Kept: value of scrap that wasn't on the ship at landing and is still there after the end-of-day clean-up (counts a magneted Cruiser's load and scrap kept on a wipe paid with a SimpleTeamLives life). Vanilla: the game's 'collected' figure (0 on any wipe).");
            ShowShortLine = c.Bind("Panel", "ShowShortLine", true, "The one-line history in the Day Info short view.");
            ShowAllTime = c.Bind("Panel", "ShowAllTime", true, "All-time figures beside this run's.");
            // The AcceptableValueRange keeps this setting between 1 and 12.
            MaxListItems = c.Bind("Panel", "MaxListItems", 4, new ConfigDescription("Items per list before '+N more'.", new AcceptableValueRange<int>(1, 12)));
            ShowTimeSpent = c.Bind("Panel", "ShowTimeSpent", true, "'Time here' line (in-game minutes).");
            ShowLastDeath = c.Bind("Panel", "ShowLastDeath", true, "'Last: name, cause (day N)' line.");
            ShowPastMoonTotals = c.Bind("Panel", "ShowPastMoonTotals", true, "Show 'brought back X of Y' from past visits (Y = the moon's total scrap that day).");
            SendToClients = c.Bind("Network", "SendToClients", true, "Host sends the run record and each new visit to clients.");
            AcceptFromHost = c.Bind("Network", "AcceptFromHost", true, "Client uses the host's run record. Off: the client only ever shows its own all-time data.");
            KeepBackup = c.Bind("Storage", "KeepBackup", true, "Keep visits.jsonl.bak when the file is compacted at startup.");
            c.SettingChanged += (s, e) => Version++;
        }

        /// <summary>
        /// Builds a new snapshot of the current panel settings on each call; later changes to the
        /// settings don't alter an options object already made.
        /// </summary>
        internal static LineOptions Options() => new LineOptions
        {
            ShowAllTime = ShowAllTime.Value,
            MaxListItems = MaxListItems.Value,
            ShowTimeSpent = ShowTimeSpent.Value,
            ShowLastDeath = ShowLastDeath.Value,
            ShowPastMoonTotals = ShowPastMoonTotals.Value,
        };
    }

    internal sealed class Runner : MonoBehaviour
    {
        internal static Runner Instance;

        /// <summary>
        /// Unity starts this coroutine once the component is added. WaitForSecondsRealtime ignores
        /// Time.timeScale, so polling continues at one-second steps even while game time is paused
        /// or scaled.
        /// </summary>
        private System.Collections.IEnumerator Start()
        {
            var wait = new WaitForSecondsRealtime(1f);
            while (true)
            {
                yield return wait;
                Safe.Optional("PollDeaths", Store.PollDeaths);
            }
        }

        internal static void After(float seconds, string site, Action action)
        {
            // Without the runner, each job runs at the moment it is scheduled. StartClientSync's
            // request, retry and give-up checks then all run in that single call.
            if (Instance == null) { Safe.WarnOnce("NoRunner", "MoonHistory's timer object is missing; delayed jobs run straight away"); Safe.Optional(site, action); return; }
            Instance.StartCoroutine(Instance.Wait(seconds, site, action));
        }

        private System.Collections.IEnumerator Wait(float seconds, string site, Action action)
        {
            // Measured in real time, like the death poll, so Net's request and retry delays don't
            // stretch with game time.
            yield return new WaitForSecondsRealtime(seconds);
            Safe.Optional(site, action);
        }
    }
}
