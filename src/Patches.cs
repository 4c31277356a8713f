/*
 * Hooks game methods with Harmony prefix and postfix pairs and turns what they see into Tracker
 * events: run start and end, delivery conversions, progress deletion, perk choices, crane
 * upgrades, mined ore, destroyed blocks and placed buildings. Each prefix records a before-state
 * in __state. The matching postfix compares it with the after-state, so an event fires only on a
 * real transition. Static depth counters (MiningScopePatch.Depth, Scopes) go up in prefixes and
 * down in postfixes or finalizers. Other patches read them to tell player mining, map generation
 * and save loading apart. Every Tracker call goes through Safe.Run with a French label.
 */
using HarmonyLib;
using LanteFen;

namespace ValleVia;

// Début et fin de run.
[HarmonyPatch(typeof(Game), "Start")]
internal static class RunStartPatch
{
    /// <summary>
    /// resumed starts false and keeps that value unless the lambda assigns it. The check for an
    /// existing save file is made before Start runs, and its result reaches the postfix through
    /// __state.
    /// </summary>
    private static void Prefix(out bool __state)
    {
        var resumed = false;
        Safe.Run("Succès début de run (avant)",
            () => resumed = SaveSystem.ExistGameFile());
        __state = resumed;
    }

    private static void Postfix(Game __instance, bool __state)
    {
        // A game that is already ended when Start returns is not reported as a run start.
        if (!__instance._runEnded)
        {
            Safe.Run("Succès début de run",
                () => Tracker.OnRunStart(__instance, __state));
        }
    }
}

[HarmonyPatch(typeof(Game), "Update")]
internal static class RunEndPatch
{
    /// <summary>
    /// __state is true when the run was still open before this frame's Update. Example: open before
    /// and ended after gives exactly one OnRunEnd; on later frames __state is false, so nothing
    /// fires again.
    /// </summary>
    private static void Prefix(Game __instance, out bool __state)
    {
        __state = !__instance._runEnded;
    }

    private static void Postfix(Game __instance, bool __state)
    {
        // Transition ouverte -> terminée : comptée une seule fois.
        if (__state && __instance._runEnded)
        {
            Safe.Run("Succès fin de run", Tracker.OnRunEnd);
        }
    }
}

// Une seule conversion comptée par opération.
[HarmonyPatch(typeof(ComputerManager), "ProcessRunResults")]
internal static class RunResultsPatch
{
    // Contenu du conteneur, palier et état de la démo avant la conversion.
    internal struct Before
    {
        public int Tier;
        public bool Completed;
        public List<(ResourceType type, int quantity)> Delivered;
    }

    private static void Prefix(ComputerManager __instance, out Before __state)
    {
        // Delivered starts as an empty list, so the postfix always receives a list even when the
        // output storage is null or the snapshot lambda does not finish.
        var before = new Before { Delivered = [] };
        Safe.Run("Succès conversion (avant)", () =>
        {
            var p = __instance._persistentSaveData;
            var output = p.MainContainerOutputStorage;
            if (output != null)
                for (var i = 0; i < output.Count; i++)
                    before.Delivered.Add((output[i].resourceType, output[i].quantity));
            before.Tier = EndlessApi.EffectiveTier(p.Tier);
            before.Completed = p.HasCompletedDemo;
        });
        __state = before;
    }

    private static void Postfix(ComputerManager __instance, Before __state)
    {
        Safe.Run("Succès conversion", () =>
        {
            var p = __instance._persistentSaveData;
            var currentTier = EndlessApi.EffectiveTier(p.Tier);
            // True only on the call where HasCompletedDemo flips from false to true.
            var firstCompletion = !__state.Completed && p.HasCompletedDemo;
            // Passing from tier 2 or below to tier 3 or above also counts as
            // completion.
            var reachedTier3 = __state.Tier <= 2 && currentTier >= 3;
            // The tracker gets the converted total, the container contents and tier from before
            // the conversion, the current tier and the combined completion flag.
            Tracker.OnRunResults(__instance._convertedTotal,
                __state.Delivered, __state.Tier, currentTier,
                firstCompletion || reachedTier3);
        });
    }
}

// Remise à zéro de campagne.
[HarmonyPatch(typeof(SaveSystem), "DeleteSavedProgress")]
internal static class DeleteProgressPatch
{
    private static void Postfix()
    {
        Safe.Run("Succès progression supprimée", Store.DeleteGame);
    }
}

// Engagement de perk.
[HarmonyPatch(typeof(TemporaryUpgradeManager), "ApplyChoice")]
internal static class PerkChoicePatch
{
    /// <summary>
    /// rarity and type are read before Safe.Run and captured by the lambda.
    /// </summary>
    private static void Postfix(TemporaryUpgradeChoice choice)
    {
        var rarity = choice.rarity;
        var type = choice.upgradeType;
        Safe.Run("Succès perk", () => Tracker.OnPerk(type, rarity));
    }
}

// Amélioration de grue permanente : les paliers sont comparés à chaque frame.
[HarmonyPatch(typeof(ComputerManager), "Update")]
internal static class UpgradeWatchPatch
{
    /// <summary>
    /// Last level seen for each upgrade type, keyed by the enum's int value. It is cleared whenever
    /// the ComputerManager instance changes.
    /// </summary>
    private static readonly Dictionary<int, int> Levels = [];
    /// <summary>
    /// Pointer of the ComputerManager that the Levels baseline belongs to. It is compared with the
    /// current instance on every frame.
    /// </summary>
    private static nint _instance;

    private static void Postfix(ComputerManager __instance)
    {
        Safe.Run("Succès amélioration", () =>
        {
            // Une nouvelle partie recrée le computer : la mise de base suit
            // donc l'instance, pas l'appel.
            var thresholds = __instance._upgradeThresholds;
            var instance = __instance.Pointer;
            if (instance != _instance)
            {
                // Each threshold type is seeded at 0 for a new instance, so a level already above
                // 0 on its first frame counts as reached.
                Levels.Clear();
                _instance = instance;
                if (thresholds != null)
                    for (var i = 0; i < thresholds.Count; i++)
                        Levels[(int)thresholds[i].upgradeType] = 0;
            }

            var bundle = __instance._ggLevelBundle;
            for (var i = 0; i < GgLevelBundle.TIERS.Length; i++)
            {
                // Only the DrillSpeed and MarsBuilder names in TIERS map to an UpgradeType; every
                // other name is skipped.
                UpgradeType? type = GgLevelBundle.TIERS[i] switch
                {
                    "DrillSpeed" => UpgradeType.DrillSpeed,
                    "MarsBuilder" => UpgradeType.MarsBuilder,
                    _ => null,
                };
                if (type == null) continue;
                var key = (int)type.Value;
                // A type that was never seeded reads as 0. Example: stored 1, GetGGLevel returns
                // 2, so 2 is stored and OnUpgradeBought fires once; the next frame reads 2 again
                // and fires nothing.
                var before = Levels.GetValueOrDefault(key);
                var after = bundle.GetGGLevel(GgLevelBundle.TIERS[i]);
                Levels[key] = after;
                if (after > before)
                    Tracker.OnUpgradeBought(type.Value);
            }
        });
    }
}

// GiveResource est aussi appelé par la grille, le recyclage ou les pods ; un
// compteur côté Driller distingue le seul minage du joueur.
[HarmonyPatch(typeof(BlockManager), nameof(BlockManager.ModifyTileDurability))]
internal static class MiningScopePatch
{
    /// <summary>
    /// Nesting depth of ModifyTileDurability calls made with the player's driller. While it is
    /// above zero, GiveResource calls are counted as player mining.
    /// </summary>
    internal static int Depth;

    private static void Prefix(Driller driller, out bool __state)
    {
        // __state records whether this call raised Depth, so the postfix lowers it only in that
        // case.
        __state = Il2CppUtil.IsPlayer(driller);
        if (__state) Depth++;
    }

    private static void Postfix(bool __state)
    {
        if (__state) Depth--;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.GiveResource))]
internal static class MinedResourcePatch
{
    private static void Postfix(ResourceType resourceType, int quantity)
    {
        // Zero or negative quantities are ignored.
        if (MiningScopePatch.Depth > 0 && quantity > 0)
            Safe.Run("Succès minerai",
                () => Tracker.OnOreMined(resourceType, quantity));
    }
}

// Un bloc miné par le joueur : la tuile disparaît ou tombe à 0. La génération
// de map est exclue.
[HarmonyPatch(typeof(BlockManager), nameof(BlockManager.ModifyTileDurability))]
internal static class TileDestroyedPatch
{
    private static void Prefix(BlockManager __instance, UnityEngine.Vector3Int position,
        Driller driller, out bool __state)
    {
        var tile = __instance.GetTile(position);
        // A block counts only if, before the call, the tile exists with health above 0, the
        // driller is the player and no map generation is running.
        __state = tile != null && tile.health > 0 && Il2CppUtil.IsPlayer(driller)
                  && !Scopes.Generating;
    }

    private static void Postfix(BlockManager __instance,
        UnityEngine.Vector3Int position, bool __state)
    {
        if (!__state) return;
        var tile = __instance.GetTile(position);
        // A missing tile or health at or below 0 after the call means this call destroyed it.
        // Example: health 3 before and null after gives OnBlockMined; health 3 before and 1 after
        // gives nothing.
        if (tile == null || tile.health <= 0)
            Safe.Run("Succès bloc miné", Tracker.OnBlockMined);
    }
}

// Scopes de génération et de chargement, comptés en profondeur d'appel.
internal static class Scopes
{
    internal static int GeneratingDepth;
    internal static int LoadingDepth;
    /// <summary>
    /// Depth counters rather than flags, so nested scopes stay open until the outermost call ends.
    /// </summary>
    internal static bool Generating => GeneratingDepth > 0;
    internal static bool Loading => LoadingDepth > 0;
}

[HarmonyPatch(typeof(BlockManager), nameof(BlockManager.InitGame))]
internal static class NewMapScopePatch
{
    private static void Prefix() => Scopes.GeneratingDepth++;
    /// <summary>
    /// Harmony runs a finalizer even when the patched method throws, so the depth always comes back
    /// down and Generating cannot stay true.
    /// </summary>
    private static void Finalizer() => Scopes.GeneratingDepth--;
}

[HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.LoadGame))]
internal static class LoadScopePatch
{
    private static void Prefix() => Scopes.LoadingDepth++;
    /// <summary>
    /// Same pairing as the generation scope: the finalizer lowers the depth even when LoadGame
    /// throws.
    /// </summary>
    private static void Finalizer() => Scopes.LoadingDepth--;
}

// Construction : type posé, génération et chargement exclus.
[HarmonyPatch(typeof(BuildManager), nameof(BuildManager.SpawnBuild))]
internal static class BuildPlacedPatch
{
    private static void Postfix(BuildType buildType)
    {
        // Buildings spawned during map generation or save loading, or when there is no Game
        // instance, are not reported as placed.
        if (!Scopes.Generating && !Scopes.Loading && Game.Instance != null)
        {
            Safe.Run("Succès bâtiment posé",
                () => Tracker.OnBuildPlaced(buildType));
        }
    }
}
