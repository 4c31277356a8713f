/*
 * Records play progress into two stores: the lasting profile P, for counters, bests, unlocks and
 * challenge levels, and the current game record G. Game hooks call the On* methods, and each one
 * returns early unless counting is on. Update runs every frame and does the rest. It decides once
 * whether the game is assisted, adds up play time, polls the live game every 0.25 s, reads
 * building upgrade files every 3 s, and calls Check at most every 0.5 s after a change. It also
 * saves the profile at most every 10 s unless Flush is called sooner. Unlocks and challenge levels
 * are pushed to Toasts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ValleVia;

/// <summary>Compte la progression et débloque les succès</summary>
internal static class Tracker
{
    /// <summary>Scène du menu principal</summary>
    private const string MenuScene = "Menu";

    /// <summary>Partie assistée par un mod : rien n'est compté</summary>
    public static bool Assisted => _assisted == true;
    /// <summary>
    /// Stays false while _assisted is still undecided, so any event in the first second is dropped,
    /// not deferred.
    /// </summary>
    private static bool Counting => _assisted == false;

    /// <summary>
    /// Changed sets both flags. The first one schedules Check and the second one schedules a save.
    /// </summary>
    private static bool _dirty, _profileDirty;
    /// <summary>
    /// All of these are unscaled times.
    /// </summary>
    private static float _nextCheck, _nextSave, _nextPoll, _nextFiles;
    /// <summary>
    /// Null until Update decides it, then fixed for the session.
    /// </summary>
    private static bool? _assisted;

    /// <summary>Secondes non écrites du profil</summary>
    private static double _seconds;

    /// <summary>Noms des difficultés, de la plus facile à la plus dure</summary>
    private static readonly string[] Difficulties = { "Facile", "Normal", "Difficile", "Expert" };

    /// <summary>
    /// Both shortcuts are read fresh on each use, so code that runs after Store.NewGame sees the
    /// new record.
    /// </summary>
    private static Profile P => Store.Profile;
    private static GameRecord G => Store.Game;

    internal static void Changed() => _dirty = _profileDirty = true;

    // ----- Capture -----

    /// <summary>Début d'un run, nouveau ou repris</summary>
    public static void OnRunStart(Game game, bool resumed)
    {
        if (!Counting) return;

        // RunCount = 0, premier départ > continuer regarde le slot
        int run = game._persistentSaveData.RunCount;
        // A run count of 0 means the first run of the save. It starts a new record unless this is
        // a resume of a record that is still valid.
        if (run == 0 && (!resumed || !G.valid)) Store.NewGame();
        ReadSpeedrunState(G);
        // Resuming the same run keeps its per-run counters. A new run index resets them.
        if (resumed && G.runIndex == run) return;

        G.runIndex = run;
        G.runBlocks = G.runPerks = G.runLevel = G.runDiamonds = 0;
        G.runSeconds = 0;
        G.runLeft = G.runRight = G.runExited = false;
        WorldTour.OnRunStart();
        Store.SaveGame();
    }

    /// <summary>Fin d'un run</summary>
    public static void OnRunEnd()
    {
        // Run index 0, the first run of a save, is never counted as a finished run.
        if (!Counting || G.runIndex <= 0) return;
        P.Add("runs");
        G.runs++;
        if (G.runBlocks == 0) P.Add("runs.empty");
        Changed();
        Flush();
    }

    /// <summary>Résultats d'un run : score, livraisons et paliers</summary>
    public static void OnRunResults(int score, List<(ResourceType type, int quantity)> delivered,
        int tierBefore, int tierAfter, bool completed)
    {
        if (!Counting) return;

        // Score and deliveries only count from run index 1 onwards, the same as in OnRunEnd.
        if (G.runIndex > 0)
        {
            P.Max("best.score", score);
            P.Add("points", score);
            foreach (var (type, quantity) in delivered)
                if (Catalog.Ingots.Any(i => i.type == type))
                    P.Add("delivered." + type, quantity);
            G.tierResults++;
        }

        // Applies when the tier went up or the game was completed.
        if (tierAfter > tierBefore || completed)
        {
            P.Add("tiers");
            if (tierBefore <= 1)
            {
                Unlock("tier1");
                // The limit is 6 × 60 = 360 s of real play time in the game record.
                if (G.valid && G.seconds < 6 * 60) Unlock("tier1.fast");
                if (G.valid) P.Min("best.tier1", (long)G.seconds);
            }
            // tierResults is 1 only when the tier was reached on the first result since the last
            // tier change, because it is reset to 0 just below.
            if (G.valid && G.tierResults == 1)
            {
                Unlock(tierBefore <= 1 ? "tier1.first" : "tier2.first");
                if (tierBefore >= 2 && (G.furnaces == 0 || G.mode == "FurnaceLess")) Unlock("hard.t2nofurnace");
            }
            G.tierResults = 0;
        }

        if (completed)
        {
            P.Add("demos");
            Unlock("tier2");
            // Game-wide conditions are judged only on a valid record.
            if (G.valid) CompleteGame(G);
        }
        Changed();
        Flush();
    }

    private static void CompleteGame(GameRecord g)
    {
        bool furnaceless = g.furnaces == 0 || g.mode == "FurnaceLess";
        bool perkless = g.perks == 0 || g.mode == "NoPerks";
        // At most two runs counts as flawless.
        bool flawless = g.runs <= 2;

        // ----- Démon -----
        if (flawless) Unlock("demo.flawless");
        // The limits are 1500 s and 900 s. A time under 900 s unlocks both.
        if (g.seconds < 25 * 60) Unlock("demo.25");
        if (g.seconds < 15 * 60) Unlock("demo.15");
        P.Min("best.demo", (long)g.seconds);

        // ----- Hardcore -----
        if (g.seconds < 14 * 60) Unlock("hard.14");
        if (flawless && perkless) Unlock("hard.perfect");
        if (flawless && furnaceless && perkless) Unlock("hard.grandslam");
        if (flawless && g.builds <= 2) Unlock("hard.spartan");
        if (furnaceless) Unlock("demo.furnaceless");
        if (perkless) Unlock("demo.perkless");
        if (furnaceless && perkless) Unlock("demo.lessless");

        if (g.drills == 0) Unlock("demo.nodrill");
        if (g.scanners == 0) Unlock("demo.noscanner");
        if (g.builds <= 5) Unlock("demo.minimal");
        if (g.builds == 0) Unlock("demo.nobuild");
        if (g.upgrades == 0) Unlock("demo.nocomputer");

        // ----- Mods : speedrun -----
        if (Mods.Installed(Mods.Speedrun))
        {
            if (!g.modded) Unlock("speedrun.vanilla");
            if (!g.modded && flawless) Unlock("speedrun.vanillaflawless");
            if (g.mode == "FurnaceLess") Unlock("speedrun.furnaceless");
            if (g.mode == "NoPerks") Unlock("speedrun.noperks");
            if (g.mutators.Count >= 3) Unlock("speedrun.mutators3");
            foreach (var id in g.mutators) Unlock("speedrun.mutator." + id);
            if (IsDailyAttempt(g.attemptId)) Unlock("speedrun.daily");
        }

        // ----- Mods : difficulté / hardcore -----
        if (Mods.HardcoreGame) { Unlock("hardcore.win"); if (flawless) Unlock("hardcore.flawless"); }
        if (Mods.Installed(Mods.Difficulty))
        {
            // lowestDifficulty is an index into Difficulties: 2 is Difficile and 3 is Expert. It
            // is the lowest value seen at any poll during the game.
            if (g.lowestDifficulty >= 2) Unlock("difficulty.hard");
            if (g.lowestDifficulty >= 3) Unlock("difficulty.expert");
            if (g.lowestDifficulty >= 3 && flawless) Unlock("difficulty.expertflawless");
        }

        Plugin.Logger.LogInfo($"Démo terminée en {g.seconds / 60:0.0} min de jeu, " +
                              $"{g.runs} run(s), {g.builds} bâtiment(s), {g.perks} perk(s), " +
                              $"{g.upgrades} amélioration(s), mode {g.mode ?? "-"}");
    }

    /// <summary>Bloc miné</summary>
    public static void OnBlockMined()
    {
        if (!Counting) return;
        P.Add("blocks");
        G.runBlocks++;
        // The run counter is checked against the profile's best after every block.
        P.Max("best.blocks", G.runBlocks);
        Changed();
    }

    /// <summary>Minerai ramassé</summary>
    public static void OnOreMined(ResourceType type, int quantity)
    {
        // Only ores listed in the catalog count.
        if (!Counting || !Catalog.Ores.Any(o => o.type == type)) return;
        P.Add("mined." + type, quantity);
        if (type == ResourceType.Diamond)
        {
            G.runDiamonds += quantity;
            P.Max("best.diamonds", G.runDiamonds);
        }
        Changed();
    }

    /// <summary>Bâtiment posé</summary>
    public static void OnBuildPlaced(BuildType type)
    {
        if (!Counting || !Catalog.Buildings.Any(b => b.type == type)) return;
        P.Add("built." + type);
        G.builds++;
        if (type == BuildType.Furnace) G.furnaces++;
        if (type == BuildType.Drill) G.drills++;
        if (type == BuildType.ScannerSingleTile) G.scanners++;
        Changed();
    }

    /// <summary>Perk choisie</summary>
    public static void OnPerk(UpgradeType type, TemporaryUpgradeRarity rarity)
    {
        if (!Counting) return;
        P.Add("perks");
        // Stored as the numeric enum value, so the set grows once per distinct perk type.
        P.AddToSet("perks.types", ((int)type).ToString());
        if (rarity == TemporaryUpgradeRarity.Legendary) P.Add("perks.legendary");
        if (Mods.IsModPerk((int)type)) P.Add("perks.mod");
        G.perks++;
        G.runPerks++;
        P.Max("best.perks", G.runPerks);
        Changed();
    }

    /// <summary>Amélioration achetée</summary>
    public static void OnUpgradeBought(UpgradeType type)
    {
        if (!Counting) return;
        P.Add("upgrades");
        P.AddToSet("upgrades.types", ((int)type).ToString());
        if (Mods.IsModUpgrade((int)type)) P.Add("upgrades.mod");
        G.upgrades++;
        Changed();
    }

    // ----- Compteurs lus chaque 1/4 s -----

    /// <summary>Appelé à chaque image</summary>
    public static void Update()
    {
        // Decided once, after the first second of real time. A game that is not assisted gets an
        // immediate Check.
        if (!_assisted.HasValue && Time.unscaledTime > 1)
        {
            _assisted = !Plugin.CountWithModAlpha.Value && Mods.Installed("evrivik.mod_alpha");
            if (!_assisted.Value) Check();
        }
        if (!Counting) return;

        bool inMenu = SceneManager.GetActiveScene().name == MenuScene;
        Game game = Game.Instance;
        // Run time uses scaled time and only runs while the run is started, not paused and not
        // ended.
        if (game != null && !inMenu && game.started && !game.paused && !game._runEnded)
            G.runSeconds += Time.deltaTime;
        if (game != null && !inMenu && !game._runEnded) WorldTour.Update(game, G);

        // Total and game time use unscaled time outside the menu and count while no game exists.
        if (!inMenu && (game == null || !game.paused))
        {
            double rt = Time.unscaledDeltaTime;
            _seconds += rt;
            G.seconds += rt;
            // Only whole seconds move to the profile. For example, 1.37 adds 1 and keeps 0.37.
            if (_seconds >= 1)
            {
                P.Add("seconds", (long)_seconds);
                _seconds -= (long)_seconds;
                Changed();
            }
        }

        // The poll timer advances even when the conditions skip Poll.
        if (Time.unscaledTime >= _nextPoll)
        {
            _nextPoll = Time.unscaledTime + 0.25f;
            if (!inMenu && game != null && !game._runEnded) Poll(game);
        }
        if (!inMenu && Time.unscaledTime >= _nextFiles)
        {
            _nextFiles = Time.unscaledTime + 3;
            ReadBuildUpgrades();
        }
        if (_dirty && Time.unscaledTime >= _nextCheck)
        {
            _nextCheck = Time.unscaledTime + 0.5f;
            _dirty = false;
            Check();
        }
        // Flush sets the next save 10 s ahead, which spaces out the writes.
        if (_profileDirty && Time.unscaledTime >= _nextSave) Flush();
    }

    /// <summary>Observe la partie en cours</summary>
    private static void Poll(Game game)
    {
        GameRecord g = G;
        // Once set, the flag never clears for this game.
        if (!LanteFen.Vanilla.Active) g.modded = true;
        // Without the API the game counts as Normal (1). A name that is not in the list gives -1,
        // which is clamped to 0 (Facile).
        int difficulty = LanteFen.DifficultyApi.Installed
            ? Array.IndexOf(Difficulties, LanteFen.DifficultyApi.Name) : 1;
        g.lowestDifficulty = Math.Min(g.lowestDifficulty, Math.Max(0, difficulty));

        RunXPManager xp = RunXPManager.Instance;
        // The first level seen in a run only sets the baseline. For example, going from 0 to 3
        // adds nothing, and a later 5 adds 2.
        if (xp != null && g.runIndex > 0 && xp._level > g.runLevel)
        {
            if (g.runLevel > 0) P.Add("levels", xp._level - g.runLevel);
            g.runLevel = xp._level;
            P.Max("best.level", xp._level);
            Changed();
        }

        if (game.player != null && BlockManager.Instance != null)
        {
            Vector3Int cell = BlockManager.Instance.PositionToCell(game.player.transform.position);
            // The bottom three rows count. The dive unlock also needs it to happen within 120 s of
            // run time.
            if (cell.y <= 2)
            {
                if (P.Get("explore.bottom") == 0) { P.counters["explore.bottom"] = 1; Changed(); }
                if (g.runIndex > 0 && g.runSeconds < 120) Unlock("hard.dive");
            }
            // Both edges must be touched in the same run, since OnRunStart clears these flags.
            if (cell.x <= 1) g.runLeft = true;
            if (cell.x >= Const.MapWidth - 2) g.runRight = true;
            if (g.runLeft && g.runRight && P.Get("explore.cross") == 0)
            { P.counters["explore.cross"] = 1; Changed(); }
        }

        BuildManager builds = BuildManager.Instance;
        if (builds != null)
        {
            int drills = 0;
            bool chestFull = false;
            // The MainContainer chest is left out of the full-chest check.
            for (int i = 0; i < builds.builds.Count; i++)
            {
                Build b = builds.builds[i];
                if (b == null) continue;
                if (b.BuildType == BuildType.Drill) drills++;
                else if (b.BuildType == BuildType.Chest && b.TryCast<MainContainer>() == null && b.IsFull())
                    chestFull = true;
            }
            // Max reports whether the best went up, and only then is a change flagged.
            if (P.Max("best.drills", drills)) Changed();
            if (chestFull && P.Get("chest.full") == 0) { P.counters["chest.full"] = 1; Changed(); }
        }
    }

    /// <summary>Lit les niveaux d'amélioration des bâtiments</summary>
    private static void ReadBuildUpgrades()
    {
        GameRecord g = G;
        foreach (var m in Mods.BuildUpgrades)
        {
            if (!Mods.Installed(m.guid)) continue;
            string file = LanteFen.SaveSlotApi.PathOf("buildupgrade_" + m.type + ".json");
            int levels = 0, best = 0;
            try
            {
                if (File.Exists(file))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(file));
                    if (doc.RootElement.TryGetProperty("entries", out var entries))
                        foreach (var e in entries.EnumerateArray())
                        {
                            // An entry with a missing or non-integer level counts as 0.
                            int level = e.TryGetProperty("level", out var lv) && lv.TryGetInt32(out var n) ? n : 0;
                            levels += level;
                            best = Math.Max(best, level);
                        }
                }
            }
            catch (Exception) { continue; } // fichier verrouillé : on réessaiera

            string type = m.type.ToString();
            // Only gains are added. For example, going from 3 to 5 adds 2, and a drop adds nothing
            // but lowers the stored baseline.
            int before = g.buildLevels.GetValueOrDefault(type);
            if (levels > before) { P.Add("buildupgrades", levels - before); Changed(); }
            g.buildLevels[type] = levels;
            // A level of 4 or more on any single building sets the flag once.
            if (best >= 4 && P.Get("buildupgrade.gold." + m.type) == 0)
            { P.counters["buildupgrade.gold." + m.type] = 1; Changed(); }
        }
    }

    /// <summary>Lit le mode et les mutateurs du mod speedrun</summary>
    private static void ReadSpeedrunState(GameRecord g)
    {
        if (!Mods.Installed(Mods.Speedrun)) return;
        SpeedrunState state = Store.Read<SpeedrunState>(LanteFen.SaveSlotApi.PathOf("speedrun.json"));
        // A missing or unreadable state leaves the earlier mode and mutators in place.
        if (state == null) return;
        g.mode = state.saveMode;
        g.mutators = state.saveMutators ?? new List<string>();
        // An empty id keeps the last known attempt.
        if (!string.IsNullOrEmpty(state.activeAttemptId)) g.attemptId = state.activeAttemptId;
    }

    /// <summary>La tentative est-elle un défi du jour ?</summary>
    private static bool IsDailyAttempt(string attemptId)
    {
        if (string.IsNullOrEmpty(attemptId)) return false;
        try
        {
            string file = Path.Combine(Paths.BepInExRootPath,
                "EVRIVIKSpeedrun" + LanteFen.GameInstance.Suffix, "history.json");
            if (!File.Exists(file)) return false;
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            foreach (var a in doc.RootElement.GetProperty("attempts").EnumerateArray())
                if (a.TryGetProperty("id", out var id) && id.GetString() == attemptId)
                    return a.TryGetProperty("daily", out var d) && d.ValueKind == JsonValueKind.String
                        && d.GetString()?.Length > 0;
        }
        catch (Exception ex) { Plugin.Logger.LogWarning("Historique du speedrun illisible : " + ex.Message); }
        return false;
    }

    // ----- Déblocages -----

    /// <summary>Débloque un succès par son identifiant</summary>
    public static void Unlock(string id)
    {
        // Ids that are already unlocked, or that are not in the catalog, are ignored.
        if (!Counting || P.unlocked.ContainsKey(id)) return;
        Achievement a = Catalog.All.FirstOrDefault(x => x.Id == id);
        if (a == null) return;
        P.unlocked[id] = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        Toasts.Show(a, 0);
        Plugin.Logger.LogInfo("Succès débloqué : " + a.NameFr);
        Changed();
    }

    /// <summary>Évalue les succès, en deux passes</summary>
    public static void Check()
    {
        if (!Counting) return;
        bool any = false;
        // The second pass lets a condition see unlocks and levels set in the first pass, whatever
        // the catalog order.
        for (int pass = 0; pass < 2; pass++)
        {
            foreach (Achievement a in Catalog.All)
            {
                if (!a.Available()) continue;
                if (a.IsChallenge)
                {
                    long value = a.Counter(P);
                    // The level is the number of thresholds reached. For example, thresholds 10,
                    // 100 and 1000 with a value of 150 give 2.
                    int level = a.Thresholds.Count(t => value >= t);
                    // Levels only ever go up, and each increase shows one toast.
                    if (level > a.Level)
                    {
                        P.levels[a.Id] = level;
                        Toasts.Show(a, level);
                        Plugin.Logger.LogInfo("Défi " + a.NameFr + " : niveau " + level);
                        any = true;
                    }
                }
                else if (a.Condition != null && !a.Unlocked && a.Condition(P))
                {
                    P.unlocked[a.Id] = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                    Toasts.Show(a, 0);
                    Plugin.Logger.LogInfo("Succès débloqué : " + a.NameFr);
                    any = true;
                }
            }
        }
        // Unlocks are saved at once. Without any unlock, the usual 10 s save applies.
        if (any) Flush();
    }

    /// <summary>Écrit le profil tout de suite</summary>
    public static void Flush()
    {
        _profileDirty = false;
        _nextSave = Time.unscaledTime + 10;
        Store.Save();
    }

    /// <summary>État du mod speedrun</summary>
    private class SpeedrunState
    {
        public string activeAttemptId;
        public string saveMode;
        public List<string> saveMutators;
    }
}
