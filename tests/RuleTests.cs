// The rules, branches and error paths that the jobs rest on.
using System.Globalization;
using System.Reflection;
using BepInEx;
using LanteFen;
using UnityEngine;
using UnityEngine.InputSystem;
using ValleVia;

namespace Tests;

public class RuleTests : HostTest
{
    [Fact]
    public void ProfileMaxAndMinKeepOnlyNewRecords()
    {
        // A new Profile keeps these records apart from the shared one.
        var p = new Profile();
        Assert.False(p.Max("k", 0));   // a first record must be positive
        Assert.True(p.Max("k", 5));
        Assert.False(p.Max("k", 5));   // a tie is no record
        Assert.False(p.Max("k", 4));
        Assert.Equal(5, p.Get("k"));
        // Min also ignores 0 as a first value, then keeps only smaller values: 300 sets the
        // record, 300 again is a tie, 250 lowers it.
        Assert.False(p.Min("m", 0));
        Assert.True(p.Min("m", 300));
        Assert.False(p.Min("m", 300));
        Assert.True(p.Min("m", 250));
        Assert.Equal(250, p.Get("m"));
    }

    [Fact]
    public void NumbersDurationsAndClocksRead()
    {
        // Grouping follows the current UI culture: commas in the invariant culture, the fr-FR
        // separator after the switch.
        Assert.Equal("1,234,567", Achievement.Format(1234567));
        // Under a minute reads as 0 min; minutes after hours take two digits, so 3,660 s is "1 h
        // 01".
        Assert.Equal(["0 min", "1 h 30", "2 h", "1 h 01"], new long[] { 59, 5400, 7200, 3660 }.Select(Achievement.Duration));
        // 0 reads as no time; 125.7 s drops the fraction to 02:05; minutes are not carried into
        // hours, so 3,725 s gives 62:05.
        Assert.Equal(["--:--", "02:05", "62:05"], new[] { 0, 125.7, 3725 }.Select(Achievement.Clock));
        Assert.Equal(["VII", "8"], new[] { 7, 8 }.Select(Ui.Roman));
        CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
        Assert.Equal("1 234 567", Achievement.Format(1234567));
    }

    [Fact]
    public void ChallengeDescriptionsFillTheMilestone()
    {
        var iron = Find("core.mined-Iron");
        // DescriptionAt(1) fills in the first milestone; at MaxLevel the description keeps the
        // last one. The finally restores the level because P is shared.
        Assert.Equal("Mine a total of 1 iron.", iron.DescriptionAt(1));
        var level = iron.Level;
        try
        {
            P.levels[iron.Id] = iron.MaxLevel;   // complete: keeps its last milestone
            Assert.Equal("Mine a total of 1,000,000 iron.", iron.Description);
            CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
            Assert.Equal("Miner 1 000 000 fer au total.", iron.Description);
        }
        finally { P.levels[iron.Id] = level; }
    }

    [Fact]
    public void CheckRunsTwoPassesAndLevelsOnlyRise()
    {
        // first depends on later, which comes after it in the catalogue, so a single pass would
        // miss it; Check must unlock both.
        var first = new Achievement { Id = "test.first", DescEn = "", Condition = p => p.unlocked.ContainsKey("test.later") };
        var later = new Achievement { Id = "test.later", DescEn = "", Condition = _ => true };
        Catalog.All.AddRange([first, later]);
        var bronze = Find("core.mined-Bronze");
        var level = bronze.Level;
        try
        {
            // Set above the level earned, 11 is expected to survive Check, which does not lower
            // it.
            P.levels[bronze.Id] = 11;
            Tracker.Check();
            Assert.True(first.Unlocked && later.Unlocked);
            Assert.Equal(11, bronze.Level);
            Assert.Contains("test.first", File.ReadAllText(Store.ProfilePath));   // written at once
        }
        finally
        {
            Catalog.All.RemoveAll(a => a.Id.StartsWith("test."));
            P.levels[bronze.Id] = level;
        }
    }

    [Fact]
    public void UnlockIgnoresUnknownIdsAndAssistedGames()
    {
        var once = new Achievement { Id = "test.once", DescEn = "" };
        Catalog.All.Add(once);
        try
        {
            var count = P.unlocked.Count;
            // An unknown id leaves the unlocked set unchanged, and an assisted game unlocks
            // nothing until the flag is cleared.
            Tracker.Unlock("test.unknown");
            Assert.Equal(count, P.unlocked.Count);
            SetStatic(typeof(Tracker), "_assisted", true);
            Tracker.Unlock("test.once");
            Assert.False(once.Unlocked);
            SetStatic(typeof(Tracker), "_assisted", false);
            Tracker.Unlock("test.once");
            Assert.True(once.Unlocked);
        }
        finally { Catalog.All.Remove(once); }
    }

    [Fact]
    public void StoreFallsBackOnUnreadableOrNullFiles()
    {
        var bad = Path.Combine(Root, "bad.json");
        File.WriteAllText(bad, "{ nope");
        // Malformed JSON gives null and a log line naming the file.
        Assert.Contains("bad.json illisible", Logged(() => Assert.Null(Store.Read<Profile>(bad))));
        // The literal null parses to no profile, and Load is then expected to start from an empty
        // one.
        File.WriteAllText(bad, "null");
        var path = Store.ProfilePath;
        // Flushing first puts the real profile on disk, so the Load in the finally gets it back.
        Tracker.Flush();
        try
        {
            Store.ProfilePath = bad;
            Store.Load();
            Assert.Empty(P.counters);
        }
        finally
        {
            Store.ProfilePath = path;
            Store.Load();
        }
        Assert.NotEmpty(P.counters);
    }

    [Fact]
    public void CompanionPerksAndUpgradesAreReadByReflection()
    {
        // Clears the cached lists so these reads go through reflection again and log afresh.
        SetStatic(typeof(Mods), "_perks", null);
        SetStatic(typeof(Mods), "_upgrades", null);
        var log = Logged(() => Assert.Equal([((int)UpgradeType.PodMining, "Pod perk")], Mods.Perks));
        Assert.Contains("evrivik.perk.broken : lecture impossible (", log);
        // {3, 4} is only reachable from tier 3; {2, 5} and no tiers at all are kept.
        Assert.Equal([((int)UpgradeType.BulkEject, "Any"), ((int)UpgradeType.MarsBuilder, "Early")], Mods.Upgrades.OrderBy(u => u.type));
    }

    [Fact]
    public void ResultsCountTheDemoOnceAndTier2To3AsCompletion()
    {
        NewRun();
        var data = Game._persistentSaveData;
        (data.Tier, data.HasCompletedDemo) = (2, false);
        Game.computer.reachTier = 3;
        // Saved tier 2 reaching 3 counts as completing the demo; reaching 4 then counts a tier but
        // no demo.
        Assert.Equal(1, Delta("demos", Game.computer.ProcessRunResults));
        Game.computer.reachTier = 4;
        Assert.Equal(0, Delta("demos", () => Assert.Equal(1, Delta("tiers", Game.computer.ProcessRunResults))));
        Game.computer.completeDemo = true;
        // completeDemo counts one demo; set again, it counts neither a demo nor a tier.
        Assert.Equal(1, Delta("demos", Game.computer.ProcessRunResults));
        Game.computer.completeDemo = true;
        Assert.Equal(0, Delta("demos", () => Assert.Equal(0, Delta("tiers", Game.computer.ProcessRunResults))));
    }

    [Fact]
    public void BuildingUpgradeFilesCountGainsOnly()
    {
        var file = SaveSlotApi.PathOf("buildupgrade_Furnace.json");
        long Levels(string entries)
        {
            File.WriteAllText(file, "{ \"entries\": [" + entries + "] }");
            // One frame with a 3.1f step is expected to make the tracker read the file again.
            return Delta("buildupgrades", () => Frames.Run(1, 3.1f));
        }
        Levels("");
        // Counts only gains in the total: the empty list sets the base, this list counts 3, then 3
        // to 5 adds 2, 5 to 1 adds 0, and 1 to 4 adds 3.
        Assert.Equal(3, Levels("""{ "level": 1 }, { "level": 2 }, { "level": 1.5 }, {}"""));
        Assert.Equal(0, P.Get("buildupgrade.gold.Furnace"));
        Assert.Equal(2, Levels("""{ "level": 1 }, { "level": 4 }"""));
        Assert.Equal(1, P.Get("buildupgrade.gold.Furnace"));
        Assert.Equal(0, Levels("""{ "level": 1 }"""));
        Assert.Equal(3, Levels("""{ "level": 2 }, { "level": 2 }"""));
        File.WriteAllText(file, "{ locked");
        // A malformed file counts nothing.
        Assert.Equal(0, Delta("buildupgrades", () => Frames.Run(1, 3.1f)));
    }

    [Fact]
    public void DailyAttemptsAreReadFromTheSpeedrunHistory()
    {
        // The private static method is called through a delegate built by reflection.
        var daily = typeof(Tracker).GetMethod("IsDailyAttempt", BindingFlags.NonPublic | BindingFlags.Static)!.CreateDelegate<Func<string, bool>>();
        var history = Path.Combine(Paths.BepInExRootPath, "EVRIVIKSpeedrun", "history.json");
        Assert.False(daily("a1"));
        Directory.CreateDirectory(Path.GetDirectoryName(history)!);
        File.WriteAllText(history, """{ "attempts": [ { "id": "a1", "daily": "2026-12-15" }, { "id": "a2", "daily": "" }, { "id": "a3" } ] }""");
        // Only an attempt with a non-empty daily value is daily; an empty daily, a missing daily
        // and an empty id are not, nor is any id when no history file exists.
        Assert.Equal([true, false, false, false], new[] { "a1", "a2", "a3", "" }.Select(daily));
        File.WriteAllText(history, "{}");
        // A history without attempts logs an error and answers false.
        Assert.Contains("Historique du speedrun illisible", Logged(() => Assert.False(daily("a1"))));
    }

    [Fact]
    public void LayoutSplitsToolbarsMeasuresBoxesAndClampsScrolls()
    {
        var ui = new EvrivikLayout();
        int selected = 0;
        float bottom = 0;
        var gui = Show(() =>
        {
            ui.Begin(new Rect(0, 500, 300, 400), 99);
            selected = ui.Toolbar(selected, ["A", "B", "C"]);
            ui.BeginBox();
            ui.Label("boxed");
            ui.EndBox();
            bottom = ui.Bottom;
            ui.BeginScroll(100, "test.scroll");
            ui.Label("top");
            ui.Area(-1, 296);
            ui.EndScroll();
        });
        try
        {
            var c = Drawn("C");
            // Three buttons across 300 px with two 4 px gaps are 292/3 wide each, so C starts at 2
            // × (292/3 + 4).
            Assert.Equal(292f / 3, c.width, 3);
            Assert.Equal(2 * (292f / 3 + 4), c.x, 3);
            // Themed: 8 px of header pad, a 24 px row and its 4 px gap, 4 px of bottom pad, then 6 px.
            Assert.Equal(500 + 24 + 4 + 8 + 24 + 4 + 4 + 6, bottom);
            // 50 px left of C falls inside B, so the toolbar selects index 1.
            Frame(new Event { type = EventType.MouseDown, mousePosition = new(c.x - 50, c.y + 2) });
            Assert.Equal(1, selected);
            var top = Drawn("top").y;
            // 50 wheel units ask for 1,000 px at 20 px each.
            Frame(Wheel(50, top));
            Assert.Equal(top - 228, Drawn("top").y);   // 1000 clamped to 328 - 100
            Frame(Wheel(-50, top));
            // Scrolling back the other way stops at the top, where the label started.
            Assert.Equal(top, Drawn("top").y);
        }
        finally { UnityEngine.Object.Destroy(gui); }
    }

    [Fact]
    public void TextFieldTypesUpToItsLengthAndHoldsTheWindowKey()
    {
        var ui = new EvrivikLayout();
        var text = "";
        var gui = Show(() =>
        {
            ui.Begin(new Rect(0, 500, 300, 100), 98);
            text = ui.TextField(text, 2);
        });
        try
        {
            foreach (var e in new[] { EventType.MouseDown, EventType.KeyDown, EventType.KeyDown, EventType.KeyDown })
                Frames.Send(new Event { type = e, mousePosition = new(10, 510), character = 'x' });
            Frame(new Event { type = EventType.KeyDown, keyCode = KeyCode.Backspace });
            Assert.Equal("x", text);
            Frames.Press(Plugin.WindowKey.Value);
            Frames.Run();
            // While typing, the window key does not open the window, and Return ends the typing.
            Assert.True(EvrivikLayout.IsTyping);
            Assert.DoesNotContain(Frames.Drawn, d => d.text.Contains("Achievements  "));
            Frame(new Event { type = EventType.KeyDown, keyCode = KeyCode.Return });
            Assert.False(EvrivikLayout.IsTyping);
        }
        finally { UnityEngine.Object.Destroy(gui); }
    }

    /// <summary>Adds a behaviour that draws with the test's layout, and runs two frames.</summary>
    private static Gui Show(Action draw)
    {
        var gui = new Gui { Draw = draw };
        Frames.Run(2);
        return gui;
    }

    private static void Frame(Event e)
    {
        Frames.Send(e);
        Frames.Run();
    }

    /// <summary>
    /// Last picks the latest element with that text, and throws if nothing with it was drawn.
    /// </summary>
    private static Rect Drawn(string text) => Frames.Drawn.Last(d => d.text == text).rect;

    /// <summary>
    /// Aims 2 px below y, inside the scroll area that holds the label.
    /// </summary>
    private static Event Wheel(float delta, float y) => new() { type = EventType.ScrollWheel, delta = new(0, delta), mousePosition = new(10, y + 2) };
}
