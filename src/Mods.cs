/*
 * Finds companion plugins loaded by BepInEx and reads the perk and upgrade types they expose. The
 * plugin map is built once on first use, keyed by GUID; when a GUID repeats, the first entry is
 * kept. The perk and upgrade lists are also read lazily and cached for the session, taking only
 * plugins whose GUID starts with a contract prefix. Values come by reflection from named
 * properties on each plugin instance, and upgrades are further filtered by the tiers at which they
 * become available.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using LanteFen;

namespace ValleVia;

// Mods optionnels : présence par GUID, perks et améliorations exposés par
// les mods dont le GUID porte le préfixe du contrat.
internal static class Mods
{
    public const string Speedrun = "evrivik.speedrun";
    public const string Difficulty = "evrivik.difficulty";
    public const string Hardcore = "evrivik.hardcore";

    private static Dictionary<string, PluginInfo>? _plugins;
    private static List<(int type, string name)>? _perks;
    private static List<(int type, string name)>? _upgrades;

    /// <summary>
    /// True only when a Func&lt;bool&gt; is stored under this AppDomain key and returns true; a
    /// missing or other value gives false.
    /// </summary>
    public static bool HardcoreGame
        => AppDomain.CurrentDomain.GetData("evrivik.hardcore.active") is Func<bool> active && active();

    private static Dictionary<string, PluginInfo> Plugins
        => _plugins ??= Il2CppUtil.Plugins()
            .GroupBy(p => p.Metadata.GUID)
            .ToDictionary(g => g.Key, g => g.First());

    public static bool Installed(string guid) => Plugins.ContainsKey(guid);

    /// <summary>
    /// Falls back to the GUID itself when no plugin has it.
    /// </summary>
    public static string Name(string guid)
        => Plugins.TryGetValue(guid, out var info) ? info.Metadata.Name : guid;

    /// <summary>
    /// Every perk plugin is kept, while upgrade plugins must pass ReachableBeforeTier3.
    /// </summary>
    public static List<(int type, string name)> Perks
        => _perks ??= Read("evrivik.perk.", "PerkType", "PerkName", _ => true);

    public static List<(int type, string name)> Upgrades
        => _upgrades ??= Read("evrivik.upgrade.", "UpgradeType", "UpgradeName", ReachableBeforeTier3);

    public static bool IsModPerk(int type) => Perks.Any(p => p.type == type);

    public static bool IsModUpgrade(int type) => Upgrades.Any(u => u.type == type);

    private static List<(int type, string name)> Read(string prefix, string typeProperty,
        string nameProperty, Func<BasePlugin, bool> keep)
    {
        var list = new List<(int type, string name)>();
        foreach (var info in Plugins.Values)
        {
            if (!info.Metadata.GUID.StartsWith(prefix)) continue;
            // Plugins whose instance is not a BasePlugin, or that keep rejects, are skipped.
            if (info.Instance is not BasePlugin plugin || !keep(plugin)) continue;
            try
            {
                var type = plugin.GetType();
                // The type property must hold an UpgradeType, even for perks. The name falls back
                // to the metadata name when the property is missing or not a string.
                if (AccessTools.Property(type, typeProperty)?.GetValue(plugin) is UpgradeType value)
                    list.Add(((int)value,
                        AccessTools.Property(type, nameProperty)?.GetValue(plugin) as string ?? info.Metadata.Name));
            }
            catch (Exception e)
            {
                // A plugin that fails is logged and skipped, so the others are still read.
                Plugin.Logger.LogWarning($"{info.Metadata.GUID} : lecture impossible ({e.Message})");
            }
        }
        return list;
    }

    // Une amélioration n'est retenue que si elle est accessible avant le
    // palier 3 ; sans information, elle l'est.
    private static bool ReachableBeforeTier3(BasePlugin plugin)
    {
        try
        {
            // Reads a static field Upgrade and its AvailableTiers collection. If either is
            // missing, the upgrade is kept.
            var upgrade = AccessTools.Field(plugin.GetType(), "Upgrade")?.GetValue(null);
            if (upgrade == null
                || AccessTools.Field(upgrade.GetType(), "AvailableTiers")?.GetValue(upgrade)
                    is not System.Collections.IEnumerable tiers)
                return true;
            // Example: tiers {3, 4} have minimum 3 and are rejected; {2, 5} are kept; an empty
            // collection counts as tier 1 and is kept.
            return tiers.Cast<object>().Select(t => Convert.ToInt32(t)).DefaultIfEmpty(1).Min() <= 2;
        }
        catch (Exception)
        {
            // Any reflection or conversion error also keeps the upgrade.
            return true;
        }
    }

    /// <summary>
    /// Maps each building-upgrade plugin GUID to the building type it applies to, with French and
    /// English labels.
    /// </summary>
    public static readonly (string guid, BuildType type, string fr, string en)[] BuildUpgrades =
    [
        ("evrivik.buildupgrade.storage", BuildType.Storage, "Coffre", "Chest"),
        ("evrivik.buildupgrade.furnace", BuildType.Furnace, "Four", "Furnace"),
        ("evrivik.buildupgrade.drill", BuildType.Quarry, "Foreuse", "Drill"),
        ("evrivik.buildupgrade.scanner", BuildType.Generator, "Scanner", "Scanner"),
    ];
}
