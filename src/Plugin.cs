/*
 * Registers the plugin with BepInEx, binds its settings, loads the saved achievement profile,
 * applies every Harmony patch in the assembly and attaches the behaviour component, then logs how
 * many achievements are unlocked.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValleVia;

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BasePlugin
{
    public const string Guid = "evrivik.achievements";
    public const string Name = "EVRIVIK Succès";
    public const string Version = "1.1.0";

    /// <summary>
    /// Shared with the other classes; it is assigned first in Load because Store.Read and
    /// Store.Write report file failures through it.
    /// </summary>
    internal static ManualLogSource Logger;
    internal static ConfigEntry<Key> WindowKey;
    internal static ConfigEntry<bool> ShowToasts;
    internal static ConfigEntry<bool> CountWithModAlpha;

    public override void Load()
    {
        Logger = Log;

        WindowKey = Config.Bind("Succes", "Key", Key.F9,
            "Touche pour ouvrir la liste des succès.");
        ShowToasts = Config.Bind("Succes", "Notifications", true,
            "Affiche une notification à chaque succès débloqué.");
        CountWithModAlpha = Config.Bind("Test", "CountWithModAlpha", false,
            "Compte et débloque les succès même avec le mod de triche ModAlpha chargé (pour tester le mod).");

        // Must be set before Store.Load, which reads from this path; the folder name gets the game
        // instance suffix appended.
        Store.ProfilePath = System.IO.Path.Combine(Paths.BepInExRootPath,
            "ValleVia" + LanteFen.GameInstance.Suffix, "profile.json");
        Store.Load();

        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);

        AddComponent<AchievementsBehaviour>();

        Log.LogInfo($"{Name} {Version} chargé ({Store.Profile.unlocked.Count} / {Catalog.All.Count} succès débloqués)");
    }
}
