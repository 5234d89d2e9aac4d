/*
 * Folds a sequence of visits, optionally filtered by a MoonQuery, into counts, sums, latest and
 * best visits and name-frequency lists in one pass. Company visits add to counts, sales, deaths,
 * wipes and time, but not to hauls, interiors, weathers, events or day lengths. The frequency
 * lists are sorted once at the end.
 */
using System;
using System.Collections.Generic;

namespace MoonHistory
{
    // Totals over a set of visits: hauls, deaths, wipes, sales and the most common
    // interiors, weathers, events and causes of death.
    public sealed class SideStats
    {
        public int Count;
        public Visit Last;
        public int HaulCount;
        public int HaulSum;
        /// <summary>
        /// Starts at -1 so a first haul of 0 still becomes Best with its BestVisit.
        /// </summary>
        public int Best = -1;
        public Visit BestVisit;
        public int Deaths;
        public int Wipes;
        public int WipesCostLife;
        public int WipesEndedRun;
        public int SoldSum;
        public int SoldCount;
        public Death LastDeath;
        public Visit LastDeathVisit;
        public int LongDays;
        public int ShortDays;
        public int GameMinutes;
        public int TotalCount;
        public long TotalHaulSum;
        public long TotalSum;
        public Visit LastTotal;
        public List<KeyValuePair<string, int>> Causes = new List<KeyValuePair<string, int>>();
        public List<KeyValuePair<string, int>> Interiors = new List<KeyValuePair<string, int>>();
        public List<KeyValuePair<string, int>> Weathers = new List<KeyValuePair<string, int>>();
        public List<KeyValuePair<string, int>> Events = new List<KeyValuePair<string, int>>();

        /// <summary>
        /// Math.Round rounds halves to even: hauls 2 and 3 give 2.5, averaged to 2; no hauls give
        /// 0.
        /// </summary>
        public int AvgHaul {
            get { return HaulCount != 0 ? (int)Math.Round((double)HaulSum / HaulCount) : 0; }
        }

        public static SideStats Build(IEnumerable<Visit> visits, MoonQuery q) {
            var stats = new SideStats();
            var causes = new Dictionary<string, int>();
            var interiors = new Dictionary<string, int>();
            var weathers = new Dictionary<string, int>();
            var events = new Dictionary<string, int>();
            foreach (Visit v in visits) {
                if (q != null && !q.Matches(v)) continue;
                stats.Count++;
                // On a tie under Later the visit seen first stays Last.
                if (stats.Last == null || Later(v, stats.Last)) stats.Last = v;
                if (!v.Company && v.Haul.HasValue) {
                    stats.HaulCount++;
                    stats.HaulSum += v.Haul.Value;
                    if (v.Haul.Value > stats.Best) {
                        stats.Best = v.Haul.Value;
                        stats.BestVisit = v;
                    }
                    // Only a positive moon total feeds the brought-back sums, which are kept in
                    // long fields.
                    if (v.MoonTotal.HasValue && v.MoonTotal.Value > 0) {
                        stats.TotalCount++;
                        stats.TotalHaulSum += v.Haul.Value;
                        stats.TotalSum += v.MoonTotal.Value;
                        if (stats.LastTotal == null || Later(v, stats.LastTotal)) stats.LastTotal = v;
                    }
                }
                if (v.Sold.HasValue) {
                    stats.SoldCount++;
                    stats.SoldSum += v.Sold.Value;
                }
                if (v.Deaths != null) {
                    foreach (Death death in v.Deaths) {
                        stats.Deaths++;
                        Inc(causes, CauseOf(death));
                        // Tests !Later(existing, v), so on a tie the visit seen later wins, and
                        // within one visit the last death in its list becomes LastDeath.
                        if (stats.LastDeathVisit == null || !Later(stats.LastDeathVisit, v)) {
                            stats.LastDeath = death;
                            stats.LastDeathVisit = v;
                        }
                    }
                }
                // A wipe counts as ending the run when Fired is set, as costing a life only when
                // not fired and LivesAfter is present, and otherwise as neither.
                if (v.Wipe) {
                    stats.Wipes++;
                    if (v.Fired) stats.WipesEndedRun++;
                    else if (v.LivesAfter.HasValue) stats.WipesCostLife++;
                }
                if (!v.Company) {
                    if (!string.IsNullOrEmpty(v.Interior)) Inc(interiors, v.Interior);
                    if (!string.IsNullOrEmpty(v.Weather)) Inc(weathers, v.Weather);
                    if (v.Events != null) {
                        foreach (string e in v.Events)
                            if (!string.IsNullOrEmpty(e)) Inc(events, e);
                    }
                    // Dilation 1 counts as a long day and 2 as a short one; other values count as
                    // neither.
                    if (v.Dilation == 1) stats.LongDays++;
                    else if (v.Dilation == 2) stats.ShortDays++;
                }
                if (v.GameMinutes.HasValue && v.GameMinutes.Value > 0) stats.GameMinutes += v.GameMinutes.Value;
            }
            stats.Causes = Sorted(causes);
            stats.Interiors = Sorted(interiors);
            stats.Weathers = Sorted(weathers);
            stats.Events = Sorted(events);
            return stats;
        }

        /// <summary>
        /// A tag takes priority and is shortened through Causes.ShortName; otherwise the stored
        /// cause text is used, and "Unknown" when both are empty.
        /// </summary>
        internal static string CauseOf(Death d) {
            if (!string.IsNullOrEmpty(d.Tag)) return MoonHistory.Causes.ShortName(d.Tag);
            if (!string.IsNullOrEmpty(d.Cause)) return d.Cause;
            return "Unknown";
        }

        // by time when both have one, otherwise by day
        internal static bool Later(Visit a, Visit b) {
            // Times decide only when both exist and differ; otherwise the larger day is later and
            // equal days are not later. Example: a timed and an untimed visit on days 5 and 4
            // compare by day, so day 5 is later.
            DateTime? ta = a.UtcTime;
            DateTime? tb = b.UtcTime;
            if (ta.HasValue && tb.HasValue && ta.Value != tb.Value) return ta.Value > tb.Value;
            return a.Day > b.Day;
        }

        static void Inc(Dictionary<string, int> d, string k) {
            int n;
            d.TryGetValue(k, out n);
            d[k] = n + 1;
        }

        // most frequent first, ties by name
        internal static List<KeyValuePair<string, int>> Sorted(Dictionary<string, int> d) {
            // Example: Fog 2, rain 3, Clear 2 sort as rain 3, Clear 2, Fog 2, ties compared
            // without case.
            var list = new List<KeyValuePair<string, int>>(d);
            list.Sort((a, b) => a.Value == b.Value
                ? string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase)
                : b.Value.CompareTo(a.Value));
            return list;
        }
    }
}
