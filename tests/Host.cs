// The host side for the tests: BepInEx, the companion mods and the game, started once (the plug-in's
// state is static, so the tests run one at a time).
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;
using UnityEngine.SceneManagement;
using ValleVia;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// Base of the test classes: its static constructor builds one host per test process, and the
/// helpers read and drive the shared profile (P is Store.Profile) and game record (G is
/// Store.Game), so any state a test changes stays visible to the tests after it.
/// </summary>
public abstract class HostTest
{
    /// <summary>
    /// A new Guid per process gives a folder of its own, so config, profile and save files left by
    /// an earlier run are not picked up.
    /// </summary>
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "vallevia-" + Guid.NewGuid().ToString("N"));
    internal static readonly Game Game;
    internal static readonly string LoadLog;

    /// <summary>
    /// Order matters: the paths point into Root before any file is written, and the config and
    /// profile exist before Plugin loads so its Load reads them; the companion mods are all loaded
    /// ahead of Plugin.
    /// </summary>
    static HostTest()
    {
        Paths.BepInExRootPath = Path.Combine(Root, "BepInEx");
        Application.persistentDataPath = Path.Combine(Root, "save");
        // A user's config file that turns on counting beside the cheat mod, and an earlier profile.
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"), "[Test]\nCountWithModAlpha = true\n");
        Directory.CreateDirectory(Path.Combine(Paths.BepInExRootPath, "ValleVia"));
        // Job01 relies on this file: after load, seconds must still be at least 100.
        File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "ValleVia", "profile.json"),
            """{ "unlocked": { "old.one": "2026-01-01 10:00" }, "counters": { "seconds": 100 } }""");
        // Loads each BasePlugin subclass declared in the test assembly, such as the companion mods
        // at the end of this file.
        foreach (var mod in typeof(HostTest).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BasePlugin))))
            IL2CPPChainloader.Instance.Load(mod);
        Game = new Game();
        // Plugin's console output during Load is kept for Job01's check of the load message.
        LoadLog = Logged(() => IL2CPPChainloader.Instance.Load(typeof(Plugin)));
        SceneManager.LoadScene("Game");
        Frames.Run(90);
        Game.Start();
    }

    /// <summary>
    /// xUnit builds a new instance for each test, so this puts back the invariant culture that some
    /// tests switch to fr-FR without restoring.
    /// </summary>
    protected HostTest() => CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;

    internal static Profile P => Store.Profile;
    internal static GameRecord G => Store.Game;
    /// <summary>
    /// First throws InvalidOperationException when no achievement has the id, which fails the test
    /// at once.
    /// </summary>
    internal static Achievement Find(string id) => Catalog.All.First(a => a.Id == id);

    /// <summary>
    /// Returns how far a profile counter moved during action: before 7 and after 9 gives 2. P is
    /// read again afterwards, so if action replaces Store.Profile, the new profile is the one
    /// measured.
    /// </summary>
    internal static long Delta(string key, Action action)
    {
        var before = P.Get(key);
        action();
        return P.Get(key) - before;
    }

    /// <summary>
    /// The finally puts the old writer back even when action throws; the exception then goes on and
    /// no text is returned.
    /// </summary>
    internal static string Logged(Action action)
    {
        var old = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(old); }
        return log.ToString();
    }

    /// <summary>
    /// Replaces any tile at (x, y, 0), then damages it through the game's own ModifyTileDurability
    /// with that driller. The tests expect the default damage of 3 to break the tile and 2 to leave
    /// it standing (Job02).
    /// </summary>
    internal static void Mine(int x, int y, Driller driller, ResourceType type = ResourceType.Bronze, int quantity = 0, int damage = 3)
    {
        BlockManager.Instance.tiles[new(x, y, 0)] = new Tile { resourceType = type, quantity = quantity };
        BlockManager.Instance.ModifyTileDurability(new(x, y, 0), damage, driller);
    }

    /// <summary>
    /// Only raises the game's end flag; the Frames.Run() after it is what lets the game act on it.
    /// </summary>
    internal static void EndRun()
    {
        Game.endAsked = true;
        Frames.Run();
    }

    /// <summary>A run that counts: the first run of a slot (index 0) records neither its end nor its score.</summary>
    internal static void NewRun()
    {
        // The do-while always ends at least one run. On a fresh slot the first Start gives index
        // 0, so it loops once more.
        do { EndRun(); Game.Start(); } while (G.runIndex <= 0);
    }

    /// <summary>Runs frames until Check has run: it runs at most every 0.5 s.</summary>
    internal static void Settle() => Frames.Run(40);

    /// <summary>
    /// GetField returns null for a wrong name, and the call on it then throws
    /// NullReferenceException, so a renamed field fails the test here.
    /// </summary>
    internal static void SetStatic(Type type, string field, object value)
        => type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, value);

    /// <summary>
    /// A toast is recognised only by being drawn at y = 70, so anything else drawn on that row
    /// counts as a toast too; Alpha in JobTests uses the same row.
    /// </summary>
    internal static IEnumerable<string> Toast() => Frames.Drawn.Where(d => d.rect.y == 70).Select(d => d.text);

    /// <summary>Lets every queued toast go by.</summary>
    internal static void DrainToasts()
    {
        // Each step is one frame with a 5f step, so a queued toast goes by in a few frames; the
        // loop stops on the first frame with nothing on the toast row.
        do Frames.Run(1, 5f); while (Toast().Any());
    }
}

/// <summary>Draws what a test gives it, as a behaviour's OnGUI.</summary>
public class Gui : MonoBehaviour
{
    /// <summary>
    /// Set by the test; while null, OnGUI draws nothing.
    /// </summary>
    public Action Draw;
    private void OnGUI() => Draw?.Invoke();
}

// Companion mods, loaded before the plug-in.
[BepInPlugin("evrivik.mod_alpha", "ModAlpha", "1.0")]
public class ModAlpha : BasePlugin { public override void Load() { } }

[BepInPlugin("evrivik.speedrun", "Speedrun", "1.0")]
public class SpeedrunMod : BasePlugin { public override void Load() { } }

[BepInPlugin("evrivik.difficulty", "Difficulty", "1.0")]
public class DifficultyMod : BasePlugin { public override void Load() { } }

[BepInPlugin("evrivik.buildupgrade.furnace", "Furnace upgrades", "1.0")]
public class FurnaceUpgrades : BasePlugin { public override void Load() { } }

[BepInPlugin("evrivik.perk.pod", "Pod perk", "1.0")]
public class PodPerk : BasePlugin
{
    /// <summary>
    /// CompanionPerksAndUpgradesAreReadByReflection expects this mod in Mods.Perks as PodMining
    /// with its plug-in name "Pod perk"; Job07 counts this perk type under perks.mod.
    /// </summary>
    public UpgradeType PerkType => UpgradeType.PodMining;
    public override void Load() { }
}

[BepInPlugin("evrivik.perk.broken", "Broken perk", "1.0")]
public class BrokenPerk : BasePlugin
{
    /// <summary>
    /// Reading this property throws, so the reflection test can check that the failure is logged
    /// and this mod is left out of Mods.Perks.
    /// </summary>
    public UpgradeType PerkType => throw new InvalidOperationException("cassé");
    public override void Load() { }
}

/// <summary>
/// Holds the AvailableTiers array that the upgrade mods below expose through a static field named
/// Upgrade.
/// </summary>
public class Tiers { public int[] AvailableTiers; }

[BepInPlugin("evrivik.upgrade.early", "Early", "1.0")]
public class EarlyUpgrade : BasePlugin
{
    /// <summary>
    /// Tiers 2 and 5: the reflection test expects this upgrade (MarsBuilder) to be kept, and Job08
    /// counts it under upgrades.mod.
    /// </summary>
    public static Tiers Upgrade = new() { AvailableTiers = [2, 5] };
    public UpgradeType UpgradeType => UpgradeType.MarsBuilder;
    public override void Load() { }
}

[BepInPlugin("evrivik.upgrade.late", "Late", "1.0")]
public class LateUpgrade : BasePlugin
{
    /// <summary>
    /// Tiers 3 and 4: the reflection test expects this upgrade to be left out, so Job08 does not
    /// count DrillSpeed as a mod upgrade.
    /// </summary>
    public static Tiers Upgrade = new() { AvailableTiers = [3, 4] };
    public UpgradeType UpgradeType => UpgradeType.DrillSpeed;
    public override void Load() { }
}

[BepInPlugin("evrivik.upgrade.any", "Any", "1.0")]
public class AnyUpgrade : BasePlugin
{
    /// <summary>
    /// Has no Upgrade field at all; the reflection test expects it to be kept.
    /// </summary>
    public UpgradeType UpgradeType => UpgradeType.BulkEject;
    public override void Load() { }
}
