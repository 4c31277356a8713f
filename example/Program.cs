// The host's part, through the stand-ins in stubs/: BepInEx and the game's save folder point at a
// folder of the example's own, the plug-in is loaded as BepInEx loads it, and a short game is
// played through the game's methods that the plug-in patches. Prints the log, the toasts and the
// window. Usage: example [folder] [--instance name]
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

var root = Path.GetFullPath(args.Length > 0 && !args[0].StartsWith("--") ? args[0] : "run");
Paths.BepInExRootPath = Path.Combine(root, "BepInEx");
Application.persistentDataPath = Path.Combine(root, "save");

var game = new Game();
IL2CPPChainloader.Instance.Load(typeof(ValleVia.Plugin));
SceneManager.LoadScene("Game");
Play(1.5f);

// First run: a new map, some mining, the four buildings, a legendary perk and an upgrade.
game.Start();
var blocks = BlockManager.Instance;
blocks.tiles[new(3, 20, 0)] = new Tile { resourceType = ResourceType.Iron, quantity = 12 };
blocks.tiles[new(4, 20, 0)] = new Tile { resourceType = ResourceType.Diamond, quantity = 2 };
for (var x = 0; x < 6; x++) blocks.ModifyTileDurability(new(x, 20, 0), 3, game.player.driller);
blocks.ModifyTileDurability(new(9, 20, 0), 3, new Driller());   // another driller: not counted
foreach (var type in new[] { BuildType.Storage, BuildType.Furnace, BuildType.Quarry, BuildType.Generator })
    BuildManager.Instance.SpawnBuild(type);
new TemporaryUpgradeManager().ApplyChoice(new() { upgradeType = UpgradeType.LaserMining, rarity = TemporaryUpgradeRarity.Legendary });
game.computer._ggLevelBundle.levels["DrillSpeed"] = 1;
Play(10);
game.endAsked = true;
Play(1);

// Second run: a container of ingots converted, up to the next tier.
game.Start();
game._persistentSaveData.MainContainerOutputStorage.Add(new() { resourceType = ResourceType.IronIngot, quantity = 60 });
game.computer.reachTier = 2;
game.computer.ProcessRunResults();
Play(25);

Frames.Press(Key.F9);
Play(0.1f);
Print("Fenêtre");
var stats = Frames.Drawn.Last(d => d.text == "Stats").rect;
Frames.Send(new Event { type = EventType.MouseDown, mousePosition = new(stats.x + 4, stats.y + 4) });
Play(0.1f);
Print("Stats");
game.endAsked = true;
Play(1);

// Runs frames for some seconds of play, printing each toast as it shows.
void Play(float seconds)
{
    for (var t = 0f; t < seconds; t += 1f / 60)
    {
        string shown = Frames.Drawn.FirstOrDefault(d => d.rect.y == 70).text;
        Frames.Run();
        var toast = Frames.Drawn.FirstOrDefault(d => d.rect.y == 70).text;
        if (toast != null && toast != shown) Console.WriteLine("[Toast] " + Plain(toast).Replace("\n", " · "));
    }
}

void Print(string title)
{
    Console.WriteLine($"---- {title} ----");
    foreach (var d in Frames.Drawn.Where(d => d.rect.y != 70)) Console.WriteLine(Plain(d.text));
}

static string Plain(string text) => Regex.Replace(text, "<[^>]*>", "");
