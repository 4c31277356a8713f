// Stand-in for the game's own assembly (global namespace, as its interop assembly has it): only the
// members the plug-in reads, and the methods it patches doing the plainest thing that changes what
// the patches compare. Patched methods are never inlined, so Harmony's patches always run.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

/// <summary>
/// Holds the game's classes with in-memory state. The Game constructor sets the BlockManager,
/// BuildManager and RunXPManager singletons, so it must run before any of them is used. Start
/// respawns the saved buildings through LoadGame, or fills a new map through InitGame when nothing
/// is saved yet. It then saves, which copies the build types from BuildManager's list into the save
/// data. Update ends a run only when endAsked is set, at most once per Start, counting the run and
/// saving. ProcessRunResults sums the main container into _convertedTotal, empties it and applies
/// the host's one-shot tier and demo flags. ModifyTileDurability removes a tile at zero health and
/// gives its resource only when the driller is the same object as the player's.
/// </summary>
public enum ResourceType
{
    Bronze, Iron, Gold, Copper, Crystal, Aluminium, Diamond, Iridium,
    BronzeIngot, IronIngot, GoldIngot, CopperIngot, CrystalIngot, AluminiumIngot,
}

public enum BuildType { Storage, Furnace, Quarry, Generator, Drill, Chest, ScannerSingleTile }

public enum UpgradeType { OreSwarm, SpeedBlast, DrillBurst, OreFrenzy, BulkEject, LaserMining, PodMining, DrillSpeed, MarsBuilder }

public enum TemporaryUpgradeRarity { Common, Legendary }

public static class Const
{
    public const int MapWidth = 20, MapHeight = 30;
}

public class ContainerSlot
{
    public ResourceType resourceType;
    public int quantity;
}

public class PersistentSaveData
{
    public int RunCount;
    public int Tier = 1;
    public bool HasCompletedDemo;
    public List<ContainerSlot> MainContainerOutputStorage = new();
    public List<BuildType> Builds = new();
}

/// <summary>The save file, kept in memory.</summary>
public static class SaveSystem
{
    private static bool _saved;

    public static bool ExistGameFile() => _saved;

    public static void SaveGame()
    {
        Game.Instance._persistentSaveData.Builds = BuildManager.Instance.builds.Select(b => b.BuildType).ToList();
        _saved = true;
    }

    /// <summary>Respawns the saved buildings.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadGame()
    {
        BuildManager.Instance.builds.Clear();
        foreach (var type in Game.Instance._persistentSaveData.Builds) BuildManager.Instance.SpawnBuild(type);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DeleteSavedProgress()
    {
        _saved = false;
        Game.Instance._persistentSaveData = new PersistentSaveData();
    }
}

public class Game : MonoBehaviour
{
    public static Game Instance;
    public PersistentSaveData _persistentSaveData = new();
    public bool started, paused, _runEnded;
    /// <summary>Set by the host: the next Update ends the run.</summary>
    public bool endAsked;
    public Player player = new();
    public ComputerManager computer = new();

    public Game()
    {
        Instance = this;
        BlockManager.Instance = new BlockManager();
        BuildManager.Instance = new BuildManager();
        RunXPManager.Instance = new RunXPManager();
    }

    /// <summary>Resumes the saved game, or generates a new map; then the run is on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (SaveSystem.ExistGameFile()) SaveSystem.LoadGame();
        else BlockManager.Instance.InitGame();
        started = true;
        _runEnded = false;
        SaveSystem.SaveGame();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!endAsked) return;
        endAsked = false;
        if (_runEnded) return;
        _runEnded = true;
        _persistentSaveData.RunCount++;
        SaveSystem.SaveGame();
    }
}

public class UpgradeThreshold { public UpgradeType upgradeType; }

public class GgLevelBundle
{
    public static readonly string[] TIERS = { "DrillSpeed", "MarsBuilder", "CargoBay" };
    public readonly Dictionary<string, int> levels = new();
    public int GetGGLevel(string tier) => levels.GetValueOrDefault(tier);
}

public class ComputerManager : MonoBehaviour
{
    public PersistentSaveData _persistentSaveData => Game.Instance._persistentSaveData;
    public int _convertedTotal;
    public List<UpgradeThreshold> _upgradeThresholds = new()
    {
        new() { upgradeType = UpgradeType.DrillSpeed }, new() { upgradeType = UpgradeType.MarsBuilder },
    };
    public GgLevelBundle _ggLevelBundle = new();
    /// <summary>Set by the host: the tier (0: unchanged) and demo completion of the next conversion.</summary>
    public int reachTier;
    public bool completeDemo;

    /// <summary>Converts the container's content into points and empties it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProcessRunResults()
    {
        var p = _persistentSaveData;
        _convertedTotal = p.MainContainerOutputStorage.Sum(s => s.quantity);
        p.MainContainerOutputStorage.Clear();
        if (reachTier > 0) p.Tier = reachTier;
        p.HasCompletedDemo |= completeDemo;
        reachTier = 0;
        completeDemo = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
}

public class TemporaryUpgradeChoice
{
    public UpgradeType upgradeType;
    public TemporaryUpgradeRarity rarity;
}

public class TemporaryUpgradeManager
{
    public readonly List<TemporaryUpgradeChoice> applied = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyChoice(TemporaryUpgradeChoice choice) => applied.Add(choice);
}

public class Driller : Il2CppObjectBase
{
    public Driller() : base(IntPtr.Zero) { }
}

public class Player : MonoBehaviour
{
    public Driller driller = new();
    public readonly Dictionary<ResourceType, int> inventory = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GiveResource(ResourceType resourceType, int quantity)
        => inventory[resourceType] = inventory.GetValueOrDefault(resourceType) + quantity;
}

public class Tile
{
    public int health = 3;
    public ResourceType resourceType;
    public int quantity;
}

public class BlockManager
{
    public static BlockManager Instance;
    public readonly Dictionary<Vector3Int, Tile> tiles = new();

    public Tile GetTile(Vector3Int position) => tiles.GetValueOrDefault(position);

    public Vector3Int PositionToCell(Vector3 position)
        => new((int)Math.Floor(position.x), (int)Math.Floor(position.y), 0);

    /// <summary>Lowers the tile's health; at 0 it is gone and the player's driller gets its resource.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyTileDurability(Vector3Int position, int damage, Driller driller)
    {
        var tile = GetTile(position);
        if (tile == null) return;
        tile.health -= damage;
        if (tile.health > 0) return;
        tiles.Remove(position);
        var player = Game.Instance.player;
        if (driller == player.driller) player.GiveResource(tile.resourceType, tile.quantity);
    }

    /// <summary>Fills the map, lands the player and digs the landing site, then sets down the main container and a storage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitGame()
    {
        tiles.Clear();
        for (var x = 0; x < Const.MapWidth; x++)
            for (var y = 0; y < Const.MapHeight; y++)
                tiles[new Vector3Int(x, y, 0)] = new Tile();
        var player = Game.Instance.player;
        player.transform.position = new Vector3(Const.MapWidth / 2, Const.MapHeight - 1, 0);
        ModifyTileDurability(new Vector3Int(Const.MapWidth / 2, Const.MapHeight - 1, 0), 99, player.driller);
        BuildManager.Instance.builds.Clear();
        BuildManager.Instance.builds.Add(new MainContainer { BuildType = BuildType.Chest });
        BuildManager.Instance.SpawnBuild(BuildType.Storage);
    }
}

public class Build : MonoBehaviour
{
    public BuildType BuildType;
    public int stored, capacity = 100;
    public bool IsFull() => stored >= capacity;
}

public class MainContainer : Build { }

public class BuildManager
{
    public static BuildManager Instance;
    public readonly List<Build> builds = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Build SpawnBuild(BuildType buildType)
    {
        var build = new Build { BuildType = buildType };
        builds.Add(build);
        return build;
    }
}

public class RunXPManager
{
    public static RunXPManager Instance;
    public int _level;
}

public static class AudioManager
{
    public enum MixerTarget { Sound }

    /// <summary>The sounds played, by name.</summary>
    public static readonly List<string> Played = new();

    public static void Play(string name, MixerTarget target, float volume, float pitch) => Played.Add(name);
}
