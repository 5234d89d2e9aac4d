// Stand-in for the game's own types: only the members the mod reads or hooks and the example sets.
// Hooked methods keep the game's signatures and parameter names, and aren't inlined so the hooks
// always run. Their bodies do only what the game does that the mod depends on.
using System.Collections;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning, Abandoned, Electrocution, Kicking, Burning, Stabbing, Fan, Inertia, Snipping }

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public string sceneName;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public float DaySpeedMultiplier = 1f;
    public bool planetHasTime = true;
}

public class EndOfGameStats
{
    public int daysSpent;
}

public class Item : ScriptableObject
{
    public bool isScrap;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public bool isInShipRoom;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public bool isHostingGame;
    public string currentSaveFileName;
    public PlayerControllerB localPlayerController;
    private void Awake() { Instance = this; }
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;
    public float normalizedTimeOfDay;
    public int numberOfHours = 18;
    public int quotaFulfilled;
    public int timesFulfilledQuota;
    private void Awake() { Instance = this; }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    private void Awake() { Instance = this; }

    /// <summary>The end-of-day stats screen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FillEndGameStats(EndOfGameStats stats, int scrapCollected = 0) { }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public float totalScrapValueInLevel;
    public DunGen.RuntimeDungeon dungeonGenerator = new DunGen.RuntimeDungeon();
    private void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishGeneratingNewLevelClientRpc() { }

    /// <summary>Destroys the scrap that isn't on the ship, or all of it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DespawnPropsAtEndOfRound(bool despawnAllItems = false)
    {
        foreach (var item in FindObjectsOfType<GrabbableObject>())
            if (item.itemProperties != null && item.itemProperties.isScrap && (despawnAllItems || !item.isInShipRoom))
                Destroy(item.gameObject);
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public SelectableLevel currentLevel;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public bool isChallengeFile;
    public bool allPlayersDead;
    public bool shipHasLanded;
    public EndOfGameStats gameStats = new EndOfGameStats();
    private void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave() { shipHasLanded = false; }

    /// <summary>Shows the stats on moons with a clock, then the day is over.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator EndOfGame(int bodiesInsured = 0, int connectedPlayersOnServer = 0, int scrapCollected = 0)
    {
        if (currentLevel.planetHasTime) HUDManager.Instance.FillEndGameStats(gameStats, scrapCollected);
        yield return null;
        gameStats.daysSpent++;
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool disconnectedMidGame;
        public CauseOfDeath causeOfDeath;
    }
}

namespace DunGen
{
    public class RuntimeDungeon
    {
        public DungeonGenerator Generator = new DungeonGenerator();
    }

    public class DungeonGenerator
    {
        public Graph.DungeonFlow DungeonFlow;
    }
}

namespace DunGen.Graph
{
    public class DungeonFlow : ScriptableObject { }
}
