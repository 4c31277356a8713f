/*
 * Companion mods publish their state as delegates in AppDomain data, under keys shaped like
 * "evrivik.<mod>.<value>"; without the mod, each value falls back to the unmodded game's.
 */
using UnityEngine;

namespace LanteFen;

/// <summary>Emplacement de sauvegarde courant (mod des emplacements).</summary>
internal static class SaveSlotApi
{
    public static string PathOf(string file) => Path.Combine(
        AppDomain.CurrentDomain.GetData("evrivik.saveslots.folder") is Func<string> folder ? folder() : Application.persistentDataPath,
        file);

    /// <summary>Change chaque fois que l'emplacement change.</summary>
    public static int Version => AppDomain.CurrentDomain.GetData("evrivik.saveslots.version") is Func<int> version ? version() : 0;
}

/// <summary>Difficulté courante (mod de difficulté).</summary>
internal static class DifficultyApi
{
    public static bool Installed => AppDomain.CurrentDomain.GetData("evrivik.difficulty.name") is Func<string>;

    public static string Name => AppDomain.CurrentDomain.GetData("evrivik.difficulty.name") is Func<string> name ? name() : null;
}

/// <summary>Palier effectif (mod sans fin).</summary>
internal static class EndlessApi
{
    public static int EffectiveTier(int tier)
        => AppDomain.CurrentDomain.GetData("evrivik.endless.tier") is Func<int, int> effective ? effective(tier) : tier;
}
