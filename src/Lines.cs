/*
 * Turns per-moon statistics into display text. Short builds one summary line and Full builds the
 * multi-line history page. Both read a run-scoped SideStats, an all-time SideStats and a
 * LineContext. Run figures appear only when the status is Ok, and all-time figures only when both
 * the context and the options allow them. Lines are kept near MaxWidth by trying a longer wording,
 * falling back to a shorter one, and using Fit as a last cut.
 */
using System.Collections.Generic;
using System.Text;

namespace MoonHistory
{
    /// <summary>
    /// Display switches read by Short and Full; MaxListItems caps how many entries ListText shows
    /// before folding the rest into "+k more".
    /// </summary>
    public sealed class LineOptions
    {
        public bool ShowAllTime = true;
        public int MaxListItems = 4;
        public bool ShowTimeSpent = true;
        public bool ShowLastDeath = true;
        public bool ShowPastMoonTotals = true;
    }

    /// <summary>
    /// Per-call inputs to Short and Full. AllTimeOn and Options.ShowAllTime must both be true for
    /// any all-time figure to appear. NowDay lets Full say how long ago the last visit was.
    /// </summary>
    public sealed class LineContext
    {
        public string MoonName;
        public bool Company;
        public bool Landed;
        public int? NowDay;
        public int GapDays;
        public RunStatus Status;
        public int ChallengeVisits;
        public string ClashKey;
        public bool AllTimeOn = true;
        public LineOptions Options = new LineOptions();
    }

    // The one-line summary and the full history page for a moon.
    public static class Lines
    {
        /// <summary>
        /// Character budget for each line; Fit cuts anything longer down to exactly this length.
        /// </summary>
        public const int MaxWidth = 70;
        const string Dot = " · ";

        /// <summary>
        /// Picks one line by priority: waiting status, then the Company moon (visits and sales
        /// rather than hauls), then run figures, then all-time figures, then a first-visit or
        /// never-landed fallback.
        /// </summary>
        public static string Short(SideStats run, SideStats all, LineContext c) {
            LineOptions o = c.Options;
            bool allTime = c.AllTimeOn && o.ShowAllTime;
            if (c.Status == RunStatus.Waiting) return "History: waiting for host";
            bool ok = c.Status == RunStatus.Ok;
            if (c.Company) {
                if (ok) {
                    if (run.Count == 0)
                        return Fit("History: Company · no visits this run" + (allTime && all.Count > 0 ? Dot + Fmt.Plural(all.Count, "visit", "visits") + " all time" : ""));
                    string line = "History: Company · " + Fmt.Plural(run.Count, "visit", "visits") + " this run";
                    if (run.SoldCount > 0) line += " · sold " + Fmt.N(run.SoldSum);
                    return Fit(line);
                }
                if (allTime && all.Count > 0)
                    return Fit("History: Company · " + Fmt.Plural(all.Count, "visit", "visits") + " all time" + (all.SoldCount > 0 ? " · sold " + Fmt.N(all.SoldSum) : ""));
                return "History: Company · no visits yet";
            }
            if (ok && run.Count > 0) {
                // Passes run.Count + 1, so with two visits recorded this run the line names the
                // one after them.
                string head = "History: " + Fmt.Ordinal(run.Count + 1) + " visit";
                if (run.HaulCount > 0) head += " · avg " + Fmt.N(run.AvgHaul) + " · best " + Fmt.N(run.Best);
                if (run.Wipes > 0) return Fit(head + Dot + Fmt.Plural(run.Wipes, "wipe", "wipes"));
                if (run.Deaths == 0) return Fit(head);
                string deaths = head + Dot + Fmt.Plural(run.Deaths, "death", "deaths");
                // Tries the two most common causes, then one, and returns the first variant within
                // MaxWidth without Fit; if neither fits, the bare death count is cut by Fit.
                for (int names = 2; names >= 1; names--) {
                    string withNames = deaths + " (" + NameList(run.Causes, names) + ")";
                    if (withNames.Length <= MaxWidth) return withNames;
                }
                return Fit(deaths);
            }
            // Reached when run figures are unavailable or empty; a status not listed in the switch
            // gets no prefix, only the all-time total.
            if (allTime && all.Count > 0) {
                string status;
                switch (c.Status) {
                    case RunStatus.Ok: status = "first time this run"; break;
                    case RunStatus.NoHostMod: status = "host has no MoonHistory"; break;
                    case RunStatus.SyncFailed: status = "couldn't sync"; break;
                    default: status = null; break;
                }
                string total = "all time " + Fmt.Plural(all.Count, "visit", "visits") + (all.HaulCount > 0 ? ", avg " + Fmt.N(all.AvgHaul) : "");
                return Fit("History: " + (status == null ? total : status + Dot + total));
            }
            // Landed decides the text only when the run is Ok or there is no all-time history;
            // otherwise the line always reads never landed.
            if (ok || all.Count == 0)
                return c.Landed ? "History: first visit" : "History: never landed here";
            return "History: never landed here";
        }

        /// <summary>
        /// Builds the page top to bottom: title, optional ClashKey note, visit counts, then sales
        /// or hauls, brought-back totals, deaths, frequency lists and notes. With no visit on
        /// either side in view, only the title, a waiting or never-landed line and the status and
        /// challenge notes are returned.
        /// </summary>
        public static string[] Full(SideStats run, SideStats all, LineContext c) {
            LineOptions o = c.Options;
            bool allTime = c.AllTimeOn && o.ShowAllTime;
            bool ok = c.Status == RunStatus.Ok;
            var lines = new List<string>();
            lines.Add("HISTORY · " + (c.MoonName ?? "?").ToUpperInvariant());
            if (!string.IsNullOrEmpty(c.ClashKey)) lines.Add("  (" + c.ClashKey + ")");
            bool anyRun = ok && run.Count > 0;
            bool anyAll = allTime && all.Count > 0;
            if (!anyRun && !anyAll) {
                lines.Add(c.Status == RunStatus.Waiting ? "Waiting for host." : "Never landed here.");
                StatusLine(lines, c);
                ChallengeLine(lines, c);
                return lines.ToArray();
            }

            var counts = new List<string>();
            // Each enabled side is listed even at zero, so an Ok run with no visits still shows "0
            // this run" beside the all-time count.
            if (ok) counts.Add(Fmt.N(run.Count) + " this run");
            if (allTime) counts.Add(Fmt.N(all.Count) + " all time");
            string last = null, lastShort = null;
            // Run data gives day and quota; otherwise all-time data gives a date. lastShort drops
            // the quota as the fallback when the line is too long.
            if (anyRun && run.Last != null) {
                lastShort = "last: day " + run.Last.Day.ToString();
                last = lastShort + ", quota " + run.Last.Quota.ToString();
                if (c.NowDay.HasValue) {
                    // Example: NowDay 12 and last day 9 give " (3 days ago)"; a last day after
                    // NowDay makes ago negative and adds nothing.
                    int ago = c.NowDay.Value - run.Last.Day;
                    string agoText;
                    if (ago == 0) agoText = " (just now)";
                    else if (ago == 1) agoText = " (1 day ago)";
                    else if (ago < 1) agoText = "";
                    else agoText = " (" + ago.ToString() + " days ago)";
                    last += agoText;
                    lastShort += agoText;
                }
            } else if (anyAll && all.Last != null) {
                last = lastShort = "last: " + Fmt.Date(all.Last.UtcTime);
            }
            string visits = "Visits: " + string.Join(Dot, counts);
            if (last == null) lines.Add(visits);
            else {
                string full = visits + Dot + last;
                lines.Add(full.Length <= MaxWidth ? full : visits + Dot + lastShort);
            }

            // The Company page stops after sales, deaths, status and gap notes: no hauls, lists or
            // challenge note.
            if (c.Company) {
                var sold = new List<string>();
                if (anyRun && run.SoldCount > 0) sold.Add(Fmt.N(run.SoldSum) + " this run");
                if (anyAll && all.SoldCount > 0) sold.Add(Fmt.N(all.SoldSum) + " all time");
                if (sold.Count > 0) lines.Add("Sold: " + string.Join(Dot, sold));
                DeathLines(lines, run, all, c, anyRun, allTime);
                StatusLine(lines, c);
                GapLine(lines, c);
                return lines.ToArray();
            }

            string runHaul = null, runHaulShort = null, allHaul = null;
            // When both haul parts are present and too long together, the run's best-visit day is
            // dropped first; all-time-only hauls date their best visit instead.
            if (anyRun && run.HaulCount > 0) {
                runHaulShort = "avg " + Fmt.N(run.AvgHaul) + ", best " + Fmt.N(run.Best);
                runHaul = runHaulShort + (run.BestVisit != null ? " (day " + run.BestVisit.Day.ToString() + ")" : "");
            }
            if (anyAll && all.HaulCount > 0)
                allHaul = "all time avg " + Fmt.N(all.AvgHaul) + ", best " + Fmt.N(all.Best);
            if (runHaul != null || allHaul != null) {
                string haul;
                if (runHaul != null && allHaul != null) {
                    haul = "Haul: " + runHaul + Dot + allHaul;
                    if (haul.Length > MaxWidth) haul = "Haul: " + runHaulShort + Dot + allHaul;
                } else if (runHaul != null) {
                    haul = "Haul: " + runHaul;
                } else {
                    haul = "Haul: " + allHaul + (all.BestVisit != null ? " (" + Fmt.Date(all.BestVisit.UtcTime) + ")" : "");
                }
                lines.Add(Fit(haul));
            }

            // From here only one side is shown, all-time when enabled and otherwise the run, and
            // suffix labels which.
            SideStats shown = allTime ? all : run;
            string suffix = allTime ? " (all time)" : " (this run)";
            bool any = allTime ? anyAll : anyRun;
            // Only visits with both a haul and a positive moon total count. Example: three such
            // visits with hauls summing to 300 and totals to 1200 give "avg 100 of 400 (25%)".
            if (o.ShowPastMoonTotals && any && shown.TotalCount > 0) {
                int avgHaul = (int)System.Math.Round((double)shown.TotalHaulSum / shown.TotalCount);
                int avgTotal = (int)System.Math.Round((double)shown.TotalSum / shown.TotalCount);
                int pct = shown.TotalSum > 0L ? (int)System.Math.Round(100d * shown.TotalHaulSum / shown.TotalSum) : 0;
                string back = "Brought back: avg " + Fmt.N(avgHaul) + " of " + Fmt.N(avgTotal) + " (" + pct.ToString() + "%)";
                // The latest pair is added only with at least two such visits and only if the line
                // still fits.
                if (shown.LastTotal != null && shown.TotalCount > 1) {
                    string withLast = back + " · last " + Fmt.N(shown.LastTotal.Haul.GetValueOrDefault()) + " of " + Fmt.N(shown.LastTotal.MoonTotal.GetValueOrDefault());
                    if (withLast.Length <= MaxWidth) back = withLast;
                }
                lines.Add(Fit(back));
            }
            DeathLines(lines, run, all, c, anyRun, allTime);
            if (any) {
                // Each list is sized to the width left after its label and suffix.
                ListLine(lines, "Interiors: ", shown.Interiors, o.MaxListItems, suffix);
                ListLine(lines, "Weather: ", shown.Weathers, o.MaxListItems, suffix);
                if (shown.LongDays > 0 || shown.ShortDays > 0) {
                    var days = new List<string>();
                    if (shown.LongDays > 0) days.Add(shown.LongDays.ToString() + " long");
                    if (shown.ShortDays > 0) days.Add(shown.ShortDays.ToString() + " short");
                    lines.Add("Days: " + string.Join(", ", days) + suffix);
                }
                ListLine(lines, "Events: ", shown.Events, o.MaxListItems, suffix);
                if (o.ShowTimeSpent && shown.GameMinutes > 0)
                    lines.Add("Time here: " + Fmt.Minutes(shown.GameMinutes) + " in-game" + suffix);
            }
            ChallengeLine(lines, c);
            GapLine(lines, c);
            StatusLine(lines, c);
            return lines.ToArray();
        }

        /// <summary>
        /// Returns without output unless a side in view has a death or wipe; the run side counts
        /// only when it has visits. allOn is the combined all-time switch from Full.
        /// </summary>
        static void DeathLines(List<string> lines, SideStats run, SideStats all, LineContext c, bool anyRun, bool allOn) {
            bool ok = c.Status == RunStatus.Ok;
            if (!(anyRun && (run.Deaths > 0 || run.Wipes > 0) || allOn && (all.Deaths > 0 || all.Wipes > 0))) return;
            var parts = new List<string>();
            if (ok) parts.Add(Fmt.N(run.Deaths) + " this run");
            if (allOn) parts.Add(Fmt.N(all.Deaths) + " all time");
            SideStats shown = allOn ? all : run;
            // The wipe count is the run's when Ok, otherwise the shown side's. Details split the
            // shown side's wipes by outcome and are dropped if the whole line would pass MaxWidth.
            if (ok && run.Wipes > 0 || shown.Wipes > 0) {
                var details = new List<string>();
                if (ok && allOn) details.Add("all time " + all.Wipes.ToString());
                if (shown.WipesCostLife > 0) details.Add(shown.WipesCostLife.ToString() + " cost a life");
                if (shown.WipesEndedRun > 0) details.Add(shown.WipesEndedRun.ToString() + " ended the run");
                string wipes = "wipes " + (ok ? run.Wipes : shown.Wipes).ToString();
                string wipesFull = details.Count > 0 ? wipes + " (" + string.Join(", ", details) + ")" : wipes;
                string whole = "Deaths: " + string.Join(Dot, parts) + Dot + wipesFull;
                parts.Add(whole.Length <= MaxWidth ? wipesFull : wipes);
            }
            lines.Add(Fit("Deaths: " + string.Join(Dot, parts)));
            if (shown.Causes.Count > 0)
                lines.Add(Fit("  " + ListText(shown.Causes, c.Options.MaxListItems, 68)));
            if (!c.Options.ShowLastDeath) return;
            // The run's last death is preferred and placed by day; the all-time one is placed by
            // date. Build sets LastDeath and LastDeathVisit together.
            if (anyRun && run.LastDeath != null) {
                lines.Add(Fit("  Last: " + (run.LastDeathVisit.Wipe ? "team wipe, " : "") + (run.LastDeath.Name ?? "?") + ", " + CauseName(run.LastDeath) + " (day " + run.LastDeathVisit.Day.ToString() + ")"));
                return;
            }
            if (allOn && all.LastDeath != null)
                lines.Add(Fit("  Last: " + (all.LastDeathVisit.Wipe ? "team wipe, " : "") + (all.LastDeath.Name ?? "?") + ", " + CauseName(all.LastDeath) + " (" + Fmt.Date(all.LastDeathVisit.UtcTime) + ")"));
        }

        static string CauseName(Death d) {
            return SideStats.CauseOf(d);
        }

        /// <summary>
        /// Only the three non-Ok statuses add a note.
        /// </summary>
        static void StatusLine(List<string> lines, LineContext c) {
            switch (c.Status) {
                case RunStatus.Waiting: lines.Add("  This run: waiting for host"); return;
                case RunStatus.NoHostMod: lines.Add("  This run: host has no MoonHistory"); return;
                case RunStatus.SyncFailed: lines.Add("  This run: couldn't sync with the host"); return;
                default: return;
            }
        }

        /// <summary>
        /// Gap note appears only while the run is Ok.
        /// </summary>
        static void GapLine(List<string> lines, LineContext c) {
            if (c.Status == RunStatus.Ok && c.GapDays > 0)
                lines.Add("  " + Fmt.Plural(c.GapDays, "day", "days") + " of this run " + (c.GapDays == 1 ? "wasn't" : "weren't") + " recorded");
        }

        static void ChallengeLine(List<string> lines, LineContext c) {
            if (c.ChallengeVisits > 0)
                lines.Add("  Challenge: " + Fmt.Plural(c.ChallengeVisits, "visit", "visits"));
        }

        static void ListLine(List<string> lines, string label, List<KeyValuePair<string, int>> items, int max, string suffix) {
            if (items == null || items.Count == 0) return;
            lines.Add(label + ListText(items, max, MaxWidth - label.Length - suffix.Length) + suffix);
        }

        // "name ×n · name ×n · +k more", as many as fit in width (at least one)
        public static string ListText(List<KeyValuePair<string, int>> items, int max, int width) {
            // A max below 1 is raised to 1, so at least one entry always appears.
            if (max < 1) max = 1;
            var sb = new StringBuilder();
            int shown = 0;
            // The first entry is appended regardless of width; each later one only if it fits
            // together with the "+k more" tail it would leave. Example, width 30 with Rain 3, Fog
            // 2, Clear 1: "Rain ×3" is 7, plus " · Fog ×2" (9) and " · +1 more" (10) makes 26,
            // then " · Clear ×1" brings it to 27, so all three show.
            for (int i = 0; i < items.Count && shown < max; shown++, i++) {
                string entry = items[i].Key + " ×" + items[i].Value.ToString();
                int rest = items.Count - (shown + 1);
                string piece = (shown > 0 ? Dot : "") + entry;
                int moreLength = rest > 0 ? (" · +" + rest.ToString() + " more").Length : 0;
                if (shown > 0 && sb.Length + piece.Length + moreLength > width) break;
                sb.Append(piece);
            }
            // shown is the number appended, whether the loop stopped at max, on width or at the
            // end; six items with max 4 end in "+2 more".
            int left = items.Count - shown;
            if (left > 0) sb.Append(Dot).Append('+').Append(left).Append(" more");
            return sb.ToString();
        }

        /// <summary>
        /// Names only, no counts: A, B, C with max 2 give "A, B +1".
        /// </summary>
        public static string NameList(List<KeyValuePair<string, int>> items, int max) {
            var names = new List<string>();
            for (int i = 0; i < items.Count && i < max; i++) names.Add(items[i].Key);
            string text = string.Join(", ", names);
            if (items.Count > max) text += " +" + (items.Count - max).ToString();
            return text;
        }

        /// <summary>
        /// Cuts to 69 characters, trims trailing spaces and adds an ellipsis, so results never
        /// exceed 70; null passes through.
        /// </summary>
        static string Fit(string s) {
            if (s == null || s.Length <= MaxWidth) return s;
            return s.Substring(0, MaxWidth - 1).TrimEnd() + "…";
        }
    }
}
