/*
 * Runs mod code inside guards so exceptions are logged instead of reaching the game. Core guards
 * the recording logic and switches the mod off after three failures in a session. Optional guards
 * everything else and never disables anything. Both report through Fail, which keeps a per-site
 * count to limit logging.
 */
using System;
using System.Collections.Generic;

namespace MoonHistory
{
    // Keeps errors in the mod away from the game: each site logs its first failure in
    // full, its second briefly, and repeated failures in the core logic switch recording off.
    internal static class Safe
    {
        const int CoreFailuresBeforeDisable = 3;
        /// <summary>
        /// Counts Core failures across all sites and is never reset, so three failures at different
        /// sites also disable recording.
        /// </summary>
        static int _coreFailures;
        static readonly Dictionary<string, int> FailureCounts = new Dictionary<string, int>();
        static readonly HashSet<string> WarnedOnce = new HashSet<string>();
        static readonly HashSet<string> LoggedErrors = new HashSet<string>();

        internal static bool Disabled { get; private set; }
        internal static string DisabledReason { get; private set; }

        internal static void Core(string site, Action action) {
            // Once disabled, Core skips its action entirely, while Optional keeps running its
            // actions.
            if (Disabled) return;
            try {
                action();
            } catch (Exception e) {
                Fail(site, e);
                if (++_coreFailures >= CoreFailuresBeforeDisable)
                    Disable(string.Format("{0} errors in the recording logic (last in {1})", _coreFailures, site));
            }
        }

        internal static void Optional(string site, Action action) {
            try {
                action();
            } catch (Exception e) {
                Fail(site, e);
            }
        }

        internal static T Optional<T>(string site, Func<T> func, T fallback) {
            try {
                return func();
            } catch (Exception e) {
                Fail(site, e);
                return fallback;
            }
        }

        /// <summary>
        /// Per site, the first failure logs the innermost exception with its stack trace. If an
        /// error with the same type and message was already logged from any site, only a debug note
        /// is written instead. The second failure logs a one-line notice, and later ones log
        /// nothing. Returns the site's failure count.
        /// </summary>
        internal static int Fail(string site, Exception e) {
            int n;
            FailureCounts.TryGetValue(site, out n);
            FailureCounts[site] = n = n + 1;
            if (n == 1) {
                Exception root = e;
                while (root.InnerException != null) root = root.InnerException;
                string key = root.GetType().FullName + ": " + root.Message;
                if (LoggedErrors.Add(key))
                    Plugin.Log?.LogError("[" + site + "] " + e.GetType().Name + ": " + e.Message + (!ReferenceEquals(root, e) ? "\n  caused by " + root.GetType().Name + ": " + root.Message : "") + "\n" + root.StackTrace);
                else
                    Plugin.Log?.LogDebug("[" + site + "] same error as above (" + root.GetType().Name + ")");
            } else if (n == 2) {
                Plugin.Log?.LogError("[" + site + "] failed again; further errors from here are not logged");
            }
            return n;
        }

        internal static void WarnOnce(string key, string message) {
            if (WarnedOnce.Add(key)) Plugin.Log?.LogWarning(message);
        }

        internal static void Disable(string reason) {
            // Repeated calls keep the first reason and log once.
            if (Disabled) return;
            Disabled = true;
            DisabledReason = reason;
            Plugin.Log?.LogError("MoonHistory is OFF for this session: " + reason + ". Nothing more is recorded until the game restarts; the game itself is unaffected.");
            Store.BumpSerial();
        }
    }
}
