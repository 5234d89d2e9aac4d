// Stand-ins for two optional mods that MoonHistory reads by reflection when they are loaded:
// Brutal Company Minus's current events and SimpleTeamLives' life count.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace BrutalCompanyMinus.Minus
{
    public class MEvent
    {
        private readonly string _name;
        public MEvent(string name) { _name = name; }
        public string Name() => _name;
    }

    public static class EventManager
    {
        public static List<MEvent> currentEvents = new List<MEvent>();

        /// <summary>Hooked by MoonHistory: the host's events for the day are in force.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyEvents() { }
    }
}

namespace SimpleTeamLives
{
    public static class TeamLives
    {
        public static int Lives;
    }
}
