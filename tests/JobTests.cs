// One test a job of the plug-in (shared/JOBS.md), through the patched game methods and frames.
using System.Diagnostics;
using HarmonyLib;
using LanteFen;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using ValleVia;

namespace Tests;

/// <summary>
/// Each test compares counters before and after an action, because the profile and game record
/// carry over from one test to the next.
/// </summary>
public class JobTests : HostTest
{
    [Fact]
    public void Job01_LoadBindsSettingsReadsProfilePatchesAndLogs()
    {
        // Job01 expects the defaults F9 and toasts on, written to the config file beside the
        // user's own entry.
        Assert.Equal(Key.F9, Plugin.WindowKey.Value);
        Assert.True(Plugin.ShowToasts.Value);
        var config = File.ReadAllText(Path.Combine(Root, "BepInEx", "config", Plugin.Guid + ".cfg"));
        Assert.Contains("Key = F9", config);
        Assert.Contains("Notifications = True", config);
        Assert.Equal(Path.Combine(Root, "BepInEx", "ValleVia", "profile.json"), Store.ProfilePath);
        // At least and not equal: live tracking in other tests may have added seconds to the 100
        // that were loaded.
        Assert.True(P.Get("seconds") >= 100);
        Assert.Contains(AccessTools.Method(typeof(Game), "Start"), Harmony.GetAllPatchedMethods());
        // LoadLog was captured once at start-up, before any test unlocked anything, so the message
        // expects exactly one unlocked achievement.
        Assert.Matches(@"EVRIVIK Succès 1\.1\.0 chargé \(1 / \d+ succès débloqués\)", LoadLog);
    }

    [Fact]
    public void Job02_BlocksCountOnlyForThePlayersDriller()
    {
        var player = Game.player.driller;
        var prod = Find("prod.blocks").Value;
        // One break by the player's driller adds one block, and prod.blocks is expected to show
        // the new total right away, without Check.
        Assert.Equal(1, Delta("blocks", () => Mine(2, 10, player)));
        Assert.Equal(prod + 1, Find("prod.blocks").Value);
        // A driller that is not the player's counts nothing, nor does a hit that leaves the block
        // standing, nor map set-up through InitGame.
        Assert.Equal(0, Delta("blocks", () => Mine(3, 10, new Driller())));
        Assert.Equal(0, Delta("blocks", () => Mine(4, 10, player, damage: 2)));
        Assert.Equal(0, Delta("blocks", BlockManager.Instance.InitGame));
        // best.blocks is a best-per-run record, so it is at least this run's count, and runBlocks
        // must be above 0 after the break above.
        Assert.True(P.Get("best.blocks") >= G.runBlocks && G.runBlocks > 0);
        // Settle gives Check time to run before the unlock is read.
        Settle();
        Assert.True(Find("core.first-block").Unlocked);
    }

    [Fact]
    public void Job03_OreCountsWhileThePlayerMines()
    {
        var player = Game.player.driller;
        // found is the number of ore kinds already mined for this achievement.
        var (found, _) = Find("core.all-bigministry").Progress(P);
        // The counter rises by the tile's quantity; a tile of quantity 0, resources given by
        // GiveResource and another driller's mining all add nothing.
        Assert.Equal(12, Delta("mined.Iridium", () => Mine(5, 10, player, ResourceType.Iridium, 12)));
        Assert.Equal(0, Delta("mined.Iridium", () => Mine(6, 10, player, ResourceType.Iridium, 0)));
        Assert.Equal(0, Delta("mined.Iridium", () => Game.player.GiveResource(ResourceType.Iridium, 5)));
        Assert.Equal(0, Delta("mined.Iridium", () => Mine(7, 10, new Driller(), ResourceType.Iridium, 5)));
        // The test expects iridium to be new to this profile, so one more kind is found, out of 8.
        Assert.Equal((found + 1, 8L), Find("core.all-bigministry").Progress(P));
        var diamonds = G.runDiamonds;
        Mine(8, 10, player, ResourceType.Diamond, 3);
        Assert.Equal(diamonds + 3, G.runDiamonds);
        Assert.True(P.Get("best.diamonds") >= G.runDiamonds);
        Settle();
        // With 12 iridium the achievement is expected to be at level 2.
        Assert.Equal(2, Find("core.mined-Iridium").Level);
    }

    [Fact]
    public void Job04_BuildingsPlacedCountButNotGeneratedOrLoaded()
    {
        // Placing a furnace through SpawnBuild counts one.
        Assert.Equal(1, Delta("built.Furnace", () => BuildManager.Instance.SpawnBuild(BuildType.Furnace)));
        // Neither InitGame nor loading a save with a storage in it counts the storage again.
        Assert.Equal(0, Delta("built.Storage", BlockManager.Instance.InitGame));
        BuildManager.Instance.SpawnBuild(BuildType.Storage);
        SaveSystem.SaveGame();
        Assert.Equal(0, Delta("built.Storage", SaveSystem.LoadGame));
        var (placed, all) = Find("base.full-set").Progress(P);
        // The set has 4 building types, and placed is how many catalogue buildings have a built
        // count above 0.
        Assert.Equal(4, all);
        Assert.Equal(Catalog.Buildings.Count(b => P.Get("built." + b.type) > 0), placed);
        Settle();
        Assert.True(Find("base.first-build").Unlocked);
    }

    [Fact]
    public void Job05_RunsStartResumeAndEnd()
    {
        Directory.CreateDirectory(Application.persistentDataPath);
        // A speedrun state file in the slot, written before NewRun, gives the run its mode,
        // mutators and attempt id.
        File.WriteAllText(SaveSlotApi.PathOf("speedrun.json"),
            """{ "saveMode": "FurnaceLess", "saveMutators": ["fragile", "doublé"], "activeAttemptId": "a1" }""");
        NewRun();
        // The game record's run index is expected to equal the save's RunCount.
        Assert.Equal(Game._persistentSaveData.RunCount, G.runIndex);
        Assert.Equal("FurnaceLess", G.mode);
        Assert.Equal(new[] { "fragile", "doublé" }, G.mutators);
        Assert.Equal("a1", G.attemptId);
        Mine(2, 11, Game.player.driller);
        Game.Start();   // resumed: the same run keeps its counters
        Assert.Equal(1, G.runBlocks);
        var (runs, empty) = (P.Get("runs"), P.Get("runs.empty"));
        EndRun();
        // Ending a run with a block in it counts runs but not runs.empty.
        Assert.Equal((runs + 1, empty), (P.Get("runs"), P.Get("runs.empty")));
        Game.Start();
        // A fresh Start after an end begins a new run, so the block count is back at 0 and ending
        // it counts runs.empty.
        Assert.Equal(0, G.runBlocks);
        Assert.Equal(1, Delta("runs.empty", EndRun));
        Assert.Equal(0, Delta("runs", EndRun));   // already ended
        // A slot's first run starts a new game record.
        SaveSystem.DeleteSavedProgress();
        Game.Start();
        Assert.True(G.valid);
        Assert.Equal(0, G.runIndex);
        Assert.Equal(0, Delta("runs", EndRun));
    }

    [Fact]
    public void Job06_ResultsRecordScoreDeliveriesAndTiers()
    {
        // From an empty slot, Start then NewRun gives a counted run; the 90 frames then go by
        // before the results are set up.
        SaveSystem.DeleteSavedProgress();
        Game.Start();
        NewRun();
        Frames.Run(90);
        var output = Game._persistentSaveData.MainContainerOutputStorage;
        output.Add(new() { resourceType = ResourceType.GoldIngot, quantity = 2000 });
        output.Add(new() { resourceType = ResourceType.Gold, quantity = 100 });
        Game.computer.reachTier = 2;
        // 2,000 gold ingots and 100 gold give 2,100 points, one per unit delivered, and reaching
        // tier 2 counts one tier.
        Assert.Equal(1, Delta("tiers", () => Assert.Equal(2100, Delta("points", Game.computer.ProcessRunResults))));
        Assert.Equal(2000, P.Get("delivered.GoldIngot"));
        Assert.True(P.Get("best.score") >= 2100);
        // best.tier1 holds seconds, so it must lie between 1 and the run's elapsed seconds.
        Assert.InRange(P.Get("best.tier1"), 1, (long)G.seconds);
        Game.computer.completeDemo = true;
        Assert.Equal(1, Delta("demos", Game.computer.ProcessRunResults));
        Assert.InRange(P.Get("best.demo"), 1, (long)G.seconds);
        Settle();
        Assert.True(Find("perf.score-2000").Unlocked);
        // 2,000 ingots delivered is expected to be level 6, and the description already shows the
        // next milestone of 5,000.
        Assert.Equal(6, Find("core.delivered-GoldIngot").Level);
        Assert.Equal("Deliver 5,000 ingots to the Mars Supply Drop container.", Find("core.delivered-GoldIngot").Description);
    }

    [Fact]
    public void Job07_PerksCount()
    {
        var manager = new TemporaryUpgradeManager();
        // A legendary perk counts both perks and perks.legendary; a perk with no rarity set counts
        // perks only; PodMining comes from the PodPerk mod, so it counts under perks.mod.
        Assert.Equal(1, Delta("perks.legendary", () => manager.ApplyChoice(new() { upgradeType = UpgradeType.OreSwarm, rarity = TemporaryUpgradeRarity.Legendary })));
        Assert.Equal(0, Delta("perks.legendary", () => Assert.Equal(1, Delta("perks", () => manager.ApplyChoice(new() { upgradeType = UpgradeType.OreSwarm })))));
        Assert.Equal(1, Delta("perks.mod", () => manager.ApplyChoice(new() { upgradeType = UpgradeType.PodMining })));
        Settle();
        Assert.True(Find("perk.legendary").Unlocked);
    }

    [Fact]
    public void Job08_UpgradesCountWhenALevelRises()
    {
        var levels = Game.computer._ggLevelBundle.levels;
        // One frame first, before any level changes, so the tracker has seen the current levels.
        Frames.Run();
        // DrillSpeed rising counts one upgrade but not upgrades.mod, since its mod's tiers are
        // left out; MarsBuilder rising counts under upgrades.mod.
        Assert.Equal(0, Delta("upgrades.mod", () => Assert.Equal(1, Delta("upgrades", () =>
        {
            levels["DrillSpeed"] = levels.GetValueOrDefault("DrillSpeed") + 1;
            Frames.Run(3);
        }))));
        Assert.Equal(1, Delta("upgrades.mod", () =>
        {
            levels["MarsBuilder"] = levels.GetValueOrDefault("MarsBuilder") + 1;
            Frames.Run();
        }));
        // A new entry at 3 together with a fall in DrillSpeed is expected to count no upgrade.
        Assert.Equal(0, Delta("upgrades", () =>
        {
            levels["CargoBay"] = 3;
            levels["DrillSpeed"]--;
            Frames.Run();
        }));
    }

    [Fact]
    public void Job09_DeletingProgressDeletesTheGameRecord()
    {
        // NewRun is expected to have written the slot's game record file, which deleting the
        // progress then removes and marks invalid.
        NewRun();
        var file = SaveSlotApi.PathOf("achievements_game.json");
        Assert.True(File.Exists(file));
        SaveSystem.DeleteSavedProgress();
        Assert.False(File.Exists(file));
        Assert.False(G.valid);
    }

    [Fact]
    public void Job10_LiveTracking()
    {
        NewRun();
        // 120 frames are expected to add 2 seconds; in the Menu scene or while paused, the same
        // frames add none.
        Assert.Equal(2, Delta("seconds", () => Frames.Run(120)));
        Assert.InRange(G.runSeconds, 1.9, 2.1);
        SceneManager.LoadScene("Menu");
        Assert.Equal(0, Delta("seconds", () => Frames.Run(120)));
        SceneManager.LoadScene("Game");
        Game.paused = true;
        Assert.Equal(0, Delta("seconds", () => Frames.Run(120)));
        Game.paused = false;

        // Setting the run level to 3 is expected to add no levels; raising it to 5 then adds 2 (5
        // - 3).
        RunXPManager.Instance._level = 3;
        Assert.Equal(0, Delta("levels", () => Frames.Run(20)));
        RunXPManager.Instance._level = 5;
        Assert.Equal(2, Delta("levels", () => Frames.Run(20)));
        Assert.True(P.Get("best.level") >= 5);

        // The world tour: the bottom, both edges, then back out at the top.
        foreach (var (x, y) in new[] { (10, 1), (0, 10), (Const.MapWidth - 1, 10), (10, Const.MapHeight - 1) })
        {
            // runExited must stay false until the player reaches the top row, the last point of
            // the tour.
            Assert.False(G.runExited);
            Game.player.transform.position = new Vector3(x, y, 0);
            Frames.Run(20);
        }
        Assert.True(G.runLeft && G.runRight && G.runExited);
        // Both counters are expected at exactly 1, so this tour must be the first one in this
        // profile.
        Assert.Equal((1, 1), (P.Get("explore.cross"), P.Get("explore.tour")));

        var chest = BuildManager.Instance.SpawnBuild(BuildType.Chest);
        // A chest filled to its capacity counts chest.full; best.drills is at least the number of
        // drills now standing.
        chest.stored = chest.capacity;
        BuildManager.Instance.SpawnBuild(BuildType.Drill);
        Frames.Run(20);
        Assert.Equal(1, P.Get("chest.full"));
        Assert.True(P.Get("best.drills") >= BuildManager.Instance.builds.Count(b => b.BuildType == BuildType.Drill));
        // The profile is written at once on an unlock, else within 10 s.
        File.Delete(Store.ProfilePath);
        // 600 frames is about 10 s at the rate Job10 shows (120 frames for 2 s), long enough for
        // the timed write.
        Frames.Run(600);
        Assert.Contains("explore.tour", File.ReadAllText(Store.ProfilePath));
    }

    [Fact]
    public void Job11_TheCheatModStopsCountingUnlessAllowed()
    {
        // The choice is made once, after the first second; forgetting it makes the next frame choose again.
        void Count(bool allowed)
        {
            Plugin.CountWithModAlpha.Value = allowed;
            SetStatic(typeof(Tracker), "_assisted", null);
            Frames.Run();
        }
        try
        {
            // With counting off, ModAlpha being loaded is expected to mark the game as assisted,
            // and a player's break then counts nothing.
            Count(false);
            Assert.True(Tracker.Assisted);
            Assert.Equal(0, Delta("blocks", () => Mine(2, 12, Game.player.driller)));
        }
        finally { Count(true); }
        Assert.False(Tracker.Assisted);
        Assert.Equal(1, Delta("blocks", () => Mine(2, 12, Game.player.driller)));
    }

    [Fact]
    public void Job12_CompanionModsThroughTheirContracts()
    {
        // Companion mods offer their contracts as functions stored in AppDomain data under fixed
        // keys; the tests set and clear those entries.
        var data = AppDomain.CurrentDomain;
        var difficulty = "Expert";
        var slot = Path.Combine(Root, "slot2");
        try
        {
            SaveSystem.DeleteSavedProgress();
            Game.Start();
            data.SetData("evrivik.difficulty.name", (Func<string>)(() => difficulty));
            Frames.Run(20);
            // "Expert" is expected to read as 3, and after the other two names the lowest seen is
            // 0, which also marks the game as modded.
            Assert.Equal(3, G.lowestDifficulty);
            difficulty = "Facile";
            Frames.Run(20);
            difficulty = "Difficile";
            Frames.Run(20);
            Assert.Equal(0, G.lowestDifficulty);
            Assert.True(G.modded);

            // The endless mod's effective tier: 2 to 3 is 12 to 13, a new tier but no completion.
            data.SetData("evrivik.endless.tier", (Func<int, int>)(tier => tier + 10));
            Game._persistentSaveData.Tier = 2;
            Game.computer.reachTier = 3;
            Assert.Equal(0, Delta("demos", () => Assert.Equal(1, Delta("tiers", Game.computer.ProcessRunResults))));

            // Mods.HardcoreGame reads the contract each time, so it changes as soon as the entry
            // is set.
            Assert.False(Mods.HardcoreGame);
            data.SetData("evrivik.hardcore.active", (Func<bool>)(() => true));
            Assert.True(Mods.HardcoreGame);

            // Each save slot keeps its own game record.
            var record = G;
            data.SetData("evrivik.saveslots.folder", (Func<string>)(() => slot));
            data.SetData("evrivik.saveslots.version", (Func<int>)(() => 2));
            // A new slot folder and version give a different game record, not valid until
            // Store.NewGame writes achievements_game.json in that folder.
            Assert.NotSame(record, G);
            Assert.False(G.valid);
            Store.NewGame();
            Assert.True(File.Exists(Path.Combine(slot, "achievements_game.json")));
        }
        finally
        {
            // Clears every contract key, even after a failure, so later tests see no companion
            // data and the first slot again.
            foreach (var key in new[] { "difficulty.name", "endless.tier", "hardcore.active", "saveslots.folder", "saveslots.version" })
                data.SetData("evrivik." + key, null);
        }
        Assert.True(G.valid);   // back in the first slot
    }

    [Fact]
    public void Job13_ToastsShowEachUnlockWithAFadeAndASound()
    {
        // Starting with an empty queue and an empty sound list, the two toasts shown are the only
        // ones seen.
        DrainToasts();
        AudioManager.Played.Clear();
        Toasts.Show(Find("core.first-block"), 0);
        Toasts.Show(Find("core.mined-Iron"), 2);
        Frames.Run();
        // Only one toast shows at a time; the first one's sound is the only one played so far.
        Assert.Contains("Off we go", Assert.Single(Toast()));
        Assert.Equal(new[] { "ACCEPT" }, AudioManager.Played);
        // It starts fully transparent and is half faded in after nine more frames.
        Assert.Equal(0f, Alpha());
        Frames.Run(9);
        Assert.InRange(Alpha(), 0.49f, 0.51f);
        Frames.Run(240);   // 4.15 s
        Assert.Equal(1f, Alpha());
        Assert.Contains("Off we go", Assert.Single(Toast()));
        Frames.Run(30);   // past 4.5 s: the next one
        Assert.Contains("CHALLENGE · LEVEL II", Assert.Single(Toast()));
        Assert.Contains("Mine a total of 10 iron.", Toast().Single());

        DrainToasts();
        // With toasts off nothing is drawn, but the sound still plays; the 5f frame lets the
        // hidden toast expire.
        Plugin.ShowToasts.Value = false;
        try
        {
            AudioManager.Played.Clear();
            Toasts.Show(Find("core.first-block"), 0);
            Frames.Run();
            Assert.Empty(Toast());
            Assert.Single(AudioManager.Played);
            Frames.Run(1, 5f);
        }
        finally { Plugin.ShowToasts.Value = true; }
        Frames.Run();
        // Turning toasts back on does not bring back the toast that went by while hidden.
        Assert.Empty(Toast());
    }

    [Fact]
    public void Job14_TheKeyOpensTheWindowWhichListsAndScrolls()
    {
        // Appended last, so the finally can remove it with RemoveAt(Count - 1).
        Catalog.All.Add(new Achievement { Id = "test.hidden", NameEn = "Secret", DescEn = "Hidden text", SectionEn = "TESTS", Hidden = true });
        try
        {
            var lines = Window();
            // The header shows unlocked over total, and a hidden entry shows ??? with no
            // description until unlocked.
            Assert.Contains(lines, l => l.Contains($"Achievements  {Catalog.All.Count(a => a.Unlocked)} / {Catalog.All.Count}"));
            Assert.Contains("<b>???</b>", lines);
            Assert.DoesNotContain("Hidden text", lines);
            Assert.Contains("Break the first block of the Mars Supply Drop.", lines);
            Assert.Contains(lines, l => l.Contains("Unlocked on " + P.unlocked["core.first-block"]));
            // prod.blocks shows its level and its progress toward 500.
            Assert.Contains(lines, l => l.Contains($"Level {Ui.Roman(Find("prod.blocks").Level)} / V  ·  {P.Get("blocks")} / 500"));
            Assert.Contains(lines, l => l.Contains("/ 8"));

            var name = Frames.Drawn.First(d => d.text == "<b>Off we go</b>").rect;
            // Three wheel units over the list move it up 60 px, 20 px per unit.
            Frames.Send(new Event { type = EventType.ScrollWheel, delta = new(0, 3), mousePosition = new(name.x, name.y) });
            Frames.Run();
            Assert.Equal(name.y - 60, Frames.Drawn.First(d => d.text == "<b>Off we go</b>").rect.y);

            Tracker.Unlock("test.hidden");
            Assert.Contains("<b>Secret</b>", Window());
        }
        finally { Catalog.All.RemoveAt(Catalog.All.Count - 1); }
        // The key toggles, so pressing it again closes the window.
        Frames.Press(Plugin.WindowKey.Value);
        Frames.Run();
        Assert.DoesNotContain(Frames.Drawn, d => d.text.Contains("Achievements  "));
    }

    [Fact]
    public void Job15_TheStatsPageShowsTheProfilesTotals()
    {
        Window();
        Click("Stats");
        var lines = Frames.Drawn.Select(d => d.text).ToList();
        // Back to the achievements page and the window closed, so later tests find it shut.
        Click("Achievements");
        Frames.Press(Plugin.WindowKey.Value);
        Frames.Run();
        // Each value is the line drawn right after its label; the Chests row shows the
        // built.Storage count.
        var blocks = lines.IndexOf("Blocks broken");
        Assert.Equal($"<b>{Achievement.Format(P.Get("blocks"))}</b>", lines[blocks + 1]);
        Assert.Equal($"<b>{P.Get("built.Storage")}</b>", lines[lines.IndexOf("Chests") + 1]);
        Assert.Contains("Furnaces", lines);
        Assert.Contains("Total play time", lines);
        Assert.Contains("Upgrades bought", lines);
    }

    [Fact]
    public void Job16_EachGameInstanceKeepsItsOwnProfileFolder()
    {
        var folder = Path.Combine(Root, "instance");
        // Runs Example.dll in another process with a folder and instance 2; the profile is
        // expected in ValleVia_2 and no plain ValleVia folder at all.
        var example = Process.Start(new ProcessStartInfo("dotnet", ["Example.dll", folder, "--instance", "2"])
        {
            RedirectStandardOutput = true,
            WorkingDirectory = AppContext.BaseDirectory,
        })!;
        // Reading all output before WaitForExit keeps a full pipe from stalling the child process.
        var output = example.StandardOutput.ReadToEnd();
        example.WaitForExit();
        Assert.Contains("chargé", output);
        Assert.True(File.Exists(Path.Combine(folder, "BepInEx", "ValleVia_2", "profile.json")));
        Assert.False(Directory.Exists(Path.Combine(folder, "BepInEx", "ValleVia")));
    }

    /// <summary>
    /// The alpha of the first thing drawn on the toast row; First throws if no toast is drawn.
    /// </summary>
    private static float Alpha() => Frames.Drawn.First(d => d.rect.y == 70).alpha;

    private static void Click(string button)
    {
        var r = Frames.Drawn.Last(d => d.text == button).rect;
        // A mouse-down 2 px inside the last element drawn with that text, then two frames for the
        // page to change.
        Frames.Send(new Event { type = EventType.MouseDown, mousePosition = new(r.x + 2, r.y + 2) });
        Frames.Run(2);
    }

    /// <summary>Opens the window with its key and returns what it drew.</summary>
    private static List<string> Window()
    {
        // The key is pressed only when the header is not drawn, since it toggles, so calling
        // Window again keeps the window open.
        if (!Frames.Drawn.Any(d => d.text.Contains("Achievements  "))) Frames.Press(Plugin.WindowKey.Value);
        Frames.Run(2);
        return Frames.Drawn.Select(d => d.text).ToList();
    }
}
