using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace MoonHistory
{
    public struct ScrapItem
    {
        public ulong Id;
        public int Value;
        public ScrapItem(ulong id, int value) { Id = id; Value = value; }
    }

    public struct HaulResult
    {
        public int Haul;
        public int ShipAfter;
        public int Lost;
    }

    // What the ship's total did across one workday. "lost" is only worked out on a wipe;
    // it is not a general "scrap left behind" figure. Inputs are ids + values and the
    // before-count, taken by the caller — no game types, no clock.
    public static class HaulMath
    {
        /// <summary>
        /// Haul is the value of scrap present after but not before, with beforeIds null counting
        /// all of it. ShipAfter is the total of unique ids after.
        /// </summary>
        public static HaulResult Kept(ICollection<ulong> beforeIds, int shipBefore,
                                      IEnumerable<ScrapItem> after, bool wipe)
        {
            var r = new HaulResult();
            var afterIds = new HashSet<ulong>();
            foreach (var it in after)
            {
                if (!afterIds.Add(it.Id)) continue;         // a duplicate id in one snapshot counts once
                r.ShipAfter += it.Value;
                if (beforeIds == null || !beforeIds.Contains(it.Id)) r.Haul += it.Value;
            }
            if (wipe)
            {
                // Example: shipBefore 500, Haul 200, ShipAfter 300 gives Lost 400. Zero or a
                // negative result leaves Lost at 0.
                var lost = shipBefore + r.Haul - r.ShipAfter;
                if (lost > 0) r.Lost = lost;
            }
            return r;
        }

        public static HaulResult Vanilla(int scrapCollected, int shipBefore, bool wipe)
        {
            // A negative collected figure counts as 0. Without a wipe, Lost stays 0.
            var r = new HaulResult { Haul = Math.Max(0, scrapCollected) };
            if (wipe && shipBefore > 0) r.Lost = shipBefore;
            return r;
        }

        public static int Sum(IEnumerable<ScrapItem> items)
        {
            var total = 0;
            foreach (var it in items) total += it.Value;
            return total;
        }
    }

    // Cause tags -> display text. Defaults are compiled here (self-contained dll); an
    // optional text override file can replace or extend any of them at startup.
    public static class Causes
    {
        /// <summary>"Name=Display" lines; # comments and blank lines ignored. Returns
        /// how many entries were accepted. Overrides only replace what you list.</summary>
        public static int LoadOverrides(IEnumerable<string> lines)
        {
            // Rebuilt from Defaults on every call, so a second call drops earlier overrides. Names
            // match case-insensitively.
            var t = new Dictionary<string, string>(Defaults, StringComparer.OrdinalIgnoreCase);
            var count = 0;
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var eq = line.IndexOf('=');
                // Splits at the first '='; the display text may itself contain '='. Lines with no
                // '=' or starting with '=' are skipped.
                if (eq <= 0) continue;
                var name = line.Substring(0, eq).Trim();
                var value = line.Substring(eq + 1).Trim();
                if (name.Length == 0 || value.Length == 0) continue;
                t[name] = value;
                // A name listed twice counts twice, and the last value wins.
                count++;
            }
            // The table is swapped whole, so a lookup never sees a half-loaded table.
            _table = t;
            return count;
        }

        /// <summary>Empty tags and tags ending in "Unknown" or "Abandoned" carry no real
        /// cause; treat them as vague and fall back to the at-takeoff tag.</summary>
        public static bool IsVague(string tag)
        {
            if (string.IsNullOrEmpty(tag)) return true;
            return tag.EndsWith("Unknown", StringComparison.OrdinalIgnoreCase)
                || tag.EndsWith("Abandoned", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Which of the two observations stands as the body's cause.</summary>
        public static string Pick(string seenDuringRound, string atTakeoff)
            => IsVague(seenDuringRound) && !string.IsNullOrEmpty(atTakeoff) ? atTakeoff : seenDuringRound ?? "VanillaUnknown";

        /// <summary>Display text for a cause tag. Unknown tags get their CamelCase split
        /// into words and the known wrapper prefix removed — drop a line in the text
        /// file to rename them properly.</summary>
        public static string ShortName(string tag)
        {
            if (string.IsNullOrEmpty(tag)) return "Unknown";
            string found;
            if (_table.TryGetValue(tag, out found)) return found;
            var s = tag;
            // Only one prefix is stripped, and only when a capital follows it.
            // "DeathEnemyBaboonHawk" becomes "Baboon Hawk", while "Deathly" stays whole.
            foreach (var p in Prefixes)
                if (s.Length > p.Length && s.StartsWith(p, StringComparison.Ordinal) && char.IsUpper(s[p.Length]))
                { s = s.Substring(p.Length); break; }
            return SplitCamel(s);
        }

        public static string SplitCamel(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            var sb = new StringBuilder(s.Length + 4);
            for (var i = 0; i < s.Length; i++)
            {
                var c = s[i];
                // Runs of '_' and '-' collapse into one space, and none leads the result.
                if (c == '_' || c == '-') { if (sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' '); continue; }
                if (i > 0 && sb.Length > 0 && sb[sb.Length - 1] != ' ')
                {
                    char prev = s[i - 1], next = i + 1 < s.Length ? s[i + 1] : '\0';
                    // Examples: "HTTPServer" becomes "HTTP Server", and "Level2" becomes "Level
                    // 2".
                    if ((char.IsUpper(c) && (char.IsLower(prev) || char.IsDigit(prev)))      // ...dC
                        || (char.IsUpper(c) && char.IsUpper(prev) && char.IsLower(next))     // ...DCa (acronym end)
                        || (char.IsDigit(c) && char.IsLetter(prev))) sb.Append(' ');
                }
                sb.Append(c);
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Longer prefixes come before "Death" so the most specific one is removed.
        /// </summary>
        private static readonly string[] Prefixes = { "DeathEnemy", "DeathPlayer", "DeathOther", "DeathPit", "Death", "Vanilla" };

        // Known cause tags. Unlisted tags still get readable text via SplitCamel; listed
        // ones get proper words.
        public static readonly Dictionary<string, string> Defaults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "DeathAbandoned", "Left behind" }, { "DeathUnknown", "Unknown" },
            { "VanillaUnknown", "Unknown" }, { "VanillaAbandoned", "Left behind" }, { "VanillaStrangulation", "Strangled" },
            { "DeathEnemyForestGiantEaten", "Forest Giant" }, { "DeathEnemyForestGiantDeath", "Forest Giant" },
            { "DeathEnemyButlerStab", "Butler" }, { "DeathEnemyButlerExplode", "Butler" },
            { "DeathEnemyMaskHornets", "Mask Hornets" }, { "DeathEnemyMaskedPlayerWear", "Mask" }, { "DeathEnemyMaskedPlayerVictim", "Masked" },
            { "DeathEnemyNutcrackerKicked", "Nutcracker" }, { "DeathEnemyNutcrackerShot", "Nutcracker" },
            { "DeathEnemyTulipSnakeDrop", "Tulip Snake" },
            { "DeathEnemyOldBirdRocket", "Old Bird" }, { "DeathEnemyOldBirdCharge", "Old Bird" }, { "DeathEnemyOldBirdStomp", "Old Bird" }, { "DeathEnemyOldBirdTorch", "Old Bird" },
            { "DeathEnemyCadaverGrowth", "Cadaver" }, { "DeathEnemyCadaverBloom", "Cadaver" },
            { "DeathPlayerJetpackGravity", "Jetpack" }, { "DeathPlayerJetpackBlast", "Jetpack" },
            { "DeathPlayerMurderShovel", "Crewmate" }, { "DeathPlayerMurderStopSign", "Crewmate" },
            { "DeathPlayerMurderYieldSign", "Crewmate" }, { "DeathPlayerMurderShotgun", "Crewmate" }, { "DeathPlayerMurderKnife", "Crewmate" },
            { "DeathPlayerCruiserDriver", "Cruiser" }, { "DeathPlayerCruiserPassenger", "Cruiser" },
            { "DeathPlayerCruiserExplodeBystander", "Cruiser" }, { "DeathPlayerCruiserRanOver", "Cruiser" },
            { "DeathPlayerEasterEgg", "Easter egg" }, { "DeathPlayerStunGrenade", "Stun grenade" },
            { "DeathPitGeneric", "Fall" }, { "DeathPitFacilityPit", "Pit" }, { "DeathPitFacilityCatwalkJump", "Catwalk jump" },
            { "DeathPitMinePit", "Pit" }, { "DeathPitMineCave", "Pit" }, { "DeathPitMineElevator", "Mine elevator" },
            { "DeathOtherDepositItemsDesk", "Company desk" }, { "DeathOtherItemDropship", "Dropship" },
            { "DeathOtherOutOfBounds", "Out of bounds" }, { "DeathOtherSpikeTrap", "Spike Trap" },
        };

        private static Dictionary<string, string> _table = new Dictionary<string, string>(Defaults, StringComparer.OrdinalIgnoreCase);
    }

    // Host run-record transfer. Packed text is gzip+Base64, so a record can't contain the
    // protocol separators. Pieces are at most MaxPiece characters each.
    public static class Chunks
    {
        /// <summary>
        /// 8000 characters per piece, counted on the Base64 text.
        /// </summary>
        public const int MaxPiece = 8000;

        public static string Pack(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text ?? "");
            using (var mem = new MemoryStream())
            {
                // leaveOpen keeps mem usable. Disposing gz writes the gzip trailer before ToArray
                // reads it.
                using (var gz = new GZipStream(mem, CompressionMode.Compress, true))
                    gz.Write(bytes, 0, bytes.Length);
                return Convert.ToBase64String(mem.ToArray());
            }
        }

        public static string Unpack(string packed)
        {
            // Convert.FromBase64String throws on text that isn't Base64.
            var mem = new MemoryStream(Convert.FromBase64String(packed));
            using (var gz = new GZipStream(mem, CompressionMode.Decompress))
            using (var back = new MemoryStream())
            {
                var buf = new byte[8192];
                int n;
                while ((n = gz.Read(buf, 0, buf.Length)) > 0) back.Write(buf, 0, n);
                return Encoding.UTF8.GetString(back.ToArray());
            }
        }

        public static List<string> Split(string packed, int size = MaxPiece)
        {
            var list = new List<string>();
            // Empty input still gives one empty piece. The receiver then sees a count of 1 and
            // completes.
            if (string.IsNullOrEmpty(packed)) { list.Add(""); return list; }
            for (var i = 0; i < packed.Length; i += size)
                list.Add(packed.Substring(i, Math.Min(size, packed.Length - i)));
            return list;
        }
    }

    /// <summary>One transfer at a time, pieces keyed by index; returns the joined text
    /// when complete. Failed transfers time out on the caller's side.</summary>
    public sealed class ChunkAssembler
    {
        private string _xfer;
        private string[] _parts;
        private int _have;

        public bool Started => _parts != null;
        public bool Partial => _parts != null && _have < _parts.Length;

        public string Add(string xfer, int index, int count, string piece)
        {
            // Bad indexes are dropped. The 10000 cap bounds the array a single message can
            // allocate.
            if (count <= 0 || count > 10000 || index < 0 || index >= count) return null;
            // A new transfer id or a different count throws away pieces gathered so far.
            if (_xfer != xfer || _parts == null || _parts.Length != count)
            {
                _xfer = xfer; _parts = new string[count]; _have = 0;
            }
            if (_parts[index] == null) _have++;      // a resent piece counts once
            _parts[index] = piece ?? "";
            if (_have < count) return null;
            var text = string.Concat(_parts);
            // Cleared once complete, so a late resent piece starts a new transfer instead of
            // finishing this one again.
            Reset();
            return text;
        }

        public void Reset() { _xfer = null; _parts = null; _have = 0; }
    }

    internal static class Fmt
    {
        internal static string N(int n) => n.ToString("N0", CultureInfo.InvariantCulture);

        internal static string Ordinal(int n)
        {
            // 11, 12 and 13 take "th" in any hundred: 112 gives "112th", 21 gives "21st".
            var two = n % 100;
            if (two >= 11 && two <= 13) return n + "th";
            switch (n % 10) { case 1: return n + "st"; case 2: return n + "nd"; case 3: return n + "rd"; default: return n + "th"; }
        }

        /// <summary>
        /// Zero takes the plural form, as in "0 visits".
        /// </summary>
        internal static string Plural(int n, string one, string many) => n == 1 ? "1 " + one : N(n) + " " + many;

        /// <summary>
        /// Shown as the local day and month with invariant month names, such as "3 Mar". A null
        /// gives "?".
        /// </summary>
        internal static string Date(DateTime? utc) => utc.HasValue
            ? utc.Value.ToLocalTime().ToString("d MMM", CultureInfo.InvariantCulture) : "?";

        internal static string Minutes(int minutes)
        {
            // 135 gives "2 h 15 min", and 120 gives "2 h".
            if (minutes < 60) return minutes + " min";
            var h = minutes / 60;
            var m = minutes % 60;
            return m == 0 ? h + " h" : h + " h " + m + " min";
        }
    }
}
