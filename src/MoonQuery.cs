using System;
using System.Collections.Generic;
using System.Linq;

namespace MoonHistory
{
    /// <summary>Which past visits belong to one moon, counted normally or as a
    /// challenge day.</summary>
    public sealed class MoonQuery
    {
        public string Key;
        public string Name;
        /// <summary>Keys of the moons loaded now; null turns the name fallback off.</summary>
        public ICollection<string> LoadedKeys;
        public bool Challenge;

        /// <summary>Same key, or the same name when the visit's key belongs to no
        /// loaded moon.</summary>
        public bool SameMoon(Visit v)
        {
            if (v == null) return false;
            if (v.MoonKey == Key) return true;
            // The name fallback applies only when the visit's key matches no loaded moon. A moon
            // whose key changed still matches, while two loaded moons sharing a name stay apart.
            return Name != null && LoadedKeys != null && v.MoonName == Name && !LoadedKeys.Contains(v.MoonKey);
        }

        /// <summary>
        /// Normal and challenge days of one moon never match each other.
        /// </summary>
        public bool Matches(Visit v) => SameMoon(v) && v.Challenge == Challenge;
    }
}
