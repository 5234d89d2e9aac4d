/*
 * Registers Harmony prefixes and postfixes on game methods looked up by name. Wanted counts every
 * attempt and Applied each success, and Plugin logs the two as "Applied/Wanted". Handlers are
 * found by their name string on this class, so those strings must match the private methods at the
 * end. The Brutal Company Minus hook is added only at the first StartOfRound.Start, through a type
 * lookup by name, so that mod is never needed. A failed hook returns false and disables only
 * itself, unless both takeoff hooks fail.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MoonHistory
{
    // Each patch hands off to Store through Safe; a hook that can't be applied only
    // turns its own part of the history off.
    internal static class Patches
    {
        /// <summary>
        /// Incremented before any check, so a target that can't be found still counts as wanted.
        /// </summary>
        internal static int Wanted;
        internal static int Applied;
        /// <summary>
        /// Kept from Apply so TryPatchBcm can patch later, after Apply has returned.
        /// </summary>
        private static Harmony _harmony;
        /// <summary>
        /// Set before the type lookup, so the search runs at most once even when the type is
        /// absent.
        /// </summary>
        private static bool _bcmTried;

        internal static void Apply(Harmony harmony)
        {
            _harmony = harmony;
            Patch("session start", AccessTools.Method(typeof(StartOfRound), "Start"),
                  postfix: "SorStart_Post");
            Patch("landing (host)", AccessTools.Method(typeof(StartOfRound), "StartGame"),
                  postfix: "StartGame_Post");
            Patch("level facts", AccessTools.Method(typeof(RoundManager), "FinishGeneratingNewLevelClientRpc"),
                  postfix: "Generated_Post");
            // Priority.First puts this prefix ahead of other lower-priority prefixes on ShipLeave,
            // so Store sees the state before they change it.
            Patch("ship leaving", AccessTools.Method(typeof(StartOfRound), "ShipLeave"),
                  prefix: "ShipLeave_Pre", prefixPriority: Priority.First);
            // two takeoff routes; either one is enough
            var takeoffHud = Patch("takeoff", AccessTools.Method(typeof(HUDManager), "FillEndGameStats",
                new[] { typeof(EndOfGameStats), typeof(int) }), postfix: "FillEndGameStats_Post");
            // The parameter-type arrays pick one overload of each target method.
            var takeoffCompany = Patch("takeoff (Company)", AccessTools.Method(typeof(StartOfRound), "EndOfGame",
                new[] { typeof(int), typeof(int), typeof(int) }), prefix: "EndOfGame_Pre");
            // runs last, after the end-of-day clean-up
            Patch("end-of-day haul (host)", AccessTools.Method(typeof(RoundManager), "DespawnPropsAtEndOfRound",
                new[] { typeof(bool) }), postfix: "Despawn_Post", postfixPriority: Priority.Last);
            // With neither hook, no path reaches Store.OnTakeoff, so the whole history is turned
            // off rather than left recording days that never finish.
            if (!takeoffHud && !takeoffCompany)
                Safe.Disable("neither takeoff hook could be applied (game update?)");
        }

        private static bool Patch(string feature, MethodBase target, string prefix = null, string postfix = null,
                                  int prefixPriority = Priority.Normal, int postfixPriority = Priority.Normal)
        {
            Wanted++;
            try
            {
                // Returns false without throwing; the attempt still counts in Wanted.
                if (target == null) { Plugin.Log.LogWarning("Hook target for '" + feature + "' not found; that part of the history is off"); return false; }
                // The handler is looked up on this class by the name given; priority stays Normal
                // unless the caller passes another.
                var pre = prefix != null ? new HarmonyMethod(AccessTools.Method(typeof(Patches), prefix)) { priority = prefixPriority } : null;
                var post = postfix != null ? new HarmonyMethod(AccessTools.Method(typeof(Patches), postfix)) { priority = postfixPriority } : null;
                _harmony.Patch(target, prefix: pre, postfix: post);
                Applied++;
                return true;
            }
            catch (Exception ex)
            {
                Safe.Fail("Patch." + feature, ex);
                Plugin.Log.LogWarning("Couldn't hook " + target?.DeclaringType?.Name + "." + target?.Name +
                                      " ('" + feature + "'); that part of the history is off");
                return false;
            }
        }

        private static void TryPatchBcm()
        {
            if (_bcmTried) return;
            _bcmTried = true;
            var type = Game.FindType("BrutalCompanyMinus.Minus.EventManager");
            if (type == null) return;
            // The log line appears only when the event hook was actually applied.
            if (Patch("BCM events (host)", AccessTools.Method(type, "ApplyEvents"), postfix: "BcmApply_Post"))
                Plugin.Log.LogInfo("Brutal Company Minus found: recording event names");
        }

        // ----------------------------------------------------- Harmony entry points

        private static void SorStart_Post() { Safe.Optional("TryPatchBcm", TryPatchBcm); Safe.Core("SessionStart", Store.OnSessionStart); }
        private static void StartGame_Post() => Safe.Core("StartGame", Store.OnStartGame);
        private static void Generated_Post() => Safe.Core("Generated", Store.OnGenerated);
        private static void BcmApply_Post() => Safe.Optional("BcmApplied", Store.OnBcmApplied);
        /// <summary>
        /// A prefix, so Store reads the round before ShipLeave's own code runs.
        /// </summary>
        private static void ShipLeave_Pre() => Safe.Core("ShipLeave", Store.OnShipLeave);
        /// <summary>
        /// Both takeoff routes call the same Store.OnTakeoff. Harmony fills scrapCollected from the
        /// patched method's argument of the same name.
        /// </summary>
        private static void FillEndGameStats_Post(int scrapCollected) => Safe.Core("Takeoff", () => Store.OnTakeoff(scrapCollected));
        private static void EndOfGame_Pre(int scrapCollected) => Safe.Core("Takeoff", () => Store.OnTakeoff(scrapCollected));
        private static void Despawn_Post() => Safe.Core("Commit", Store.OnDespawnProps);
    }
}
