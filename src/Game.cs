using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace MoonHistory;

/// <summary>The mod's reads of the game's state: false, null or 0 where the object isn't there.</summary>
internal static class Game
{
    internal static bool IsServer => NetworkManager.Singleton is { IsServer: true };
    internal static bool IsHosting => GameNetworkManager.Instance is { isHostingGame: true };
    internal static string CurrentSaveFile => GameNetworkManager.Instance?.currentSaveFileName;
    internal static string LocalName => GameNetworkManager.Instance?.localPlayerController?.playerUsername;

    /// <summary>The level's asset name, which stays the same whatever the moon is called.</summary>
    internal static string MoonKey(SelectableLevel level) => level?.name;
    internal static string MoonName(SelectableLevel level) => level?.PlanetName;
    internal static bool IsCompany(SelectableLevel level) => level?.sceneName == "CompanyBuilding";
    internal static string WeatherName(SelectableLevel level) => level?.currentWeather.ToString();

    /// <summary>The name of the dungeon flow that was generated.</summary>
    internal static string Interior(RoundManager rm) => rm?.dungeonGenerator?.Generator?.DungeonFlow?.name;

    /// <summary>In-game minutes since the day began.</summary>
    internal static float DayMinutes()
    {
        var tod = TimeOfDay.Instance;
        return tod == null ? 0f : tod.normalizedTimeOfDay * tod.numberOfHours * 60f;
    }

    /// <summary>Kind 1 for a long day, 2 for a short one, 0 for a normal one; dayPercent is the
    /// day's length as a percentage of a normal day (a multiplier of 0.5 gives 200).</summary>
    internal static bool Dilation(SelectableLevel level, out int kind, out int dayPercent)
    {
        kind = 0; dayPercent = 100;
        if (level == null || level.DaySpeedMultiplier <= 0f) return false;
        var m = level.DaySpeedMultiplier;
        kind = m < 1f ? 1 : m > 1f ? 2 : 0;
        dayPercent = (int)Math.Round(100f / m);
        return true;
    }

    /// <summary>Each scrap item in the ship room.</summary>
    internal static List<ScrapItem> ShipScrap()
    {
        var list = new List<ScrapItem>();
        foreach (var g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
            if (g != null && g.isInShipRoom && g.itemProperties != null && g.itemProperties.isScrap)
                list.Add(new ScrapItem(g.NetworkObjectId, g.scrapValue));
        return list;
    }

    /// <summary>"Vanilla" and the game's cause of death, e.g. VanillaStrangulation.</summary>
    internal static string CauseTag(PlayerControllerB player) => "Vanilla" + player.causeOfDeath;

    /// <summary>The type of that full name in any loaded assembly, or null.</summary>
    internal static Type FindType(string fullName)
    {
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            var t = asm.GetType(fullName, false);
            if (t != null) return t;
        }
        return null;
    }

    /// <summary>Brutal Company Minus's current events by name; null when that mod isn't loaded.</summary>
    internal static List<string> EventsHost()
    {
        var list = StaticField("BrutalCompanyMinus.Minus.EventManager", "currentEvents") as IEnumerable;
        if (list == null) return null;
        var names = new List<string>();
        foreach (var e in list)
            if (e?.GetType().GetMethod("Name", Type.EmptyTypes)?.Invoke(e, null) is string name) names.Add(name);
        return names;
    }

    /// <summary>The same list, as the mod keeps it in step on clients.</summary>
    internal static List<string> EventsClient() => EventsHost();

    /// <summary>SimpleTeamLives' life count; null when that mod isn't loaded.</summary>
    internal static int? StlLives() => StaticField("SimpleTeamLives.TeamLives", "Lives") as int?;

    /// <summary>A static field of a type found by FindType, or null when the type or field isn't there.</summary>
    private static object StaticField(string typeName, string field)
        => FindType(typeName)?.GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
}
