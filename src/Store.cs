/*
 * Keeps achievement progress in two JSON files: a profile under the BepInEx folder, loaded by
 * Load, and a per-save-slot game record. The Game property rereads that record whenever the slot
 * API's version number changes. Save writes both files, SaveGame writes only the record, and
 * NewGame and DeleteGame replace it. Read and Write catch and log file errors, so a missing or
 * corrupt file yields a fresh object instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValleVia;

/// Progression des succès : débloqués et compteurs du profil (persistants), partie en cours (un
/// fichier par emplacement de sauvegarde).
[Serializable]
public class Profile
{
    public Dictionary<string, string> unlocked = new Dictionary<string, string>();
    public Dictionary<string, int> levels = new Dictionary<string, int>();
    public Dictionary<string, long> counters = new Dictionary<string, long>();
    public Dictionary<string, List<string>> sets = new Dictionary<string, List<string>>();

    public long Get(string key) => counters.TryGetValue(key, out long value) ? value : 0L;

    public void Add(string key, long n = 1) => counters[key] = Get(key) + n;

    /// Enregistre une valeur seulement si elle bat le record ; vrai si c'était un nouveau record.
    public bool Max(string key, long value)
    {
        // Because missing counters read as 0, a first value of 5 is stored and returns true, while
        // zero or negative values are never stored for a new key.
        if (value <= Get(key)) return false;
        counters[key] = value;
        return true;
    }

    /// Comme <see cref="Max"/> mais le plus petit est le meilleur (0 = pas encore de record),
    /// et une valeur de 0 ou moins est ignorée.
    public bool Min(string key, long value)
    {
        // With nothing stored, 120 is recorded; with 120 stored, 90 replaces it, but 150, or 120
        // again, returns false.
        if (value <= 0 || (Get(key) > 0 && value >= Get(key))) return false;
        counters[key] = value;
        return true;
    }

    /// <summary>
    /// Unlike InSet, this creates and stores an empty list the first time a key is asked for, so
    /// that list is then saved with the profile.
    /// </summary>
    public List<string> Set(string key) => sets.TryGetValue(key, out List<string> list) ? list : sets[key] = new List<string>();

    public bool AddToSet(string key, string value)
    {
        List<string> set = Set(key);
        if (set.Contains(value)) return false;
        set.Add(value);
        return true;
    }

    public bool InSet(string key, string value) => sets.TryGetValue(key, out List<string> list) && list.Contains(value);
}

[Serializable]
public class GameRecord
{
    /// <summary>
    /// False by default and set only by NewGame, so a record created after DeleteGame or from a
    /// missing file stays invalid.
    /// </summary>
    public bool valid;
    public bool modded;
    public List<string> mutators = new List<string>();
    public int furnaces, drills, scanners, builds, perks, upgrades, runs, tierResults;
    public double seconds;

    // Run en cours : runIndex vaut -1 tant qu'aucune run n'a commencé.
    public int runIndex = -1;
    public string mode;
    public string attemptId;
    public int runBlocks, runPerks, runLevel, runDiamonds;
    public double runSeconds;
    public int lowestDifficulty = 3;
    public bool runLeft, runRight, runExited;
    public Dictionary<string, int> buildLevels = new Dictionary<string, int>();
}

internal static class Store
{
    internal static string ProfilePath;

    /// <summary>
    /// IncludeFields is needed because Profile and GameRecord keep their data in public fields,
    /// which System.Text.Json skips otherwise.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };
    private const string GameFile = "achievements_game.json";

    public static Profile Profile { get; private set; } = new Profile();

    private static GameRecord _game;
    private static int _slotVersion = -1;

    public static GameRecord Game
    {
        get
        {
            // Comparing against the cached version makes a slot switch reload the record from the
            // new slot's file; a missing or unreadable file gives an empty, invalid record.
            if (_slotVersion != LanteFen.SaveSlotApi.Version || _game == null)
            {
                _slotVersion = LanteFen.SaveSlotApi.Version;
                _game = Read<GameRecord>(LanteFen.SaveSlotApi.PathOf(GameFile)) ?? new GameRecord();
            }
            return _game;
        }
    }

    public static void Load() => Profile = Read<Profile>(ProfilePath) ?? new Profile();

    public static void NewGame()
    {
        _game = new GameRecord { valid = true };
        // Syncing the version keeps the next Game read from discarding this record in favour of
        // the file.
        _slotVersion = LanteFen.SaveSlotApi.Version;
        SaveGame();
    }

    public static void Save()
    {
        Write(ProfilePath, Profile);
        SaveGame();
    }

    public static void SaveGame()
    {
        if (_game != null) Write(LanteFen.SaveSlotApi.PathOf(GameFile), _game);
    }

    public static void DeleteGame()
    {
        _game = new GameRecord();
        try
        {
            string path = LanteFen.SaveSlotApi.PathOf(GameFile);
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception) { }
    }

    public static T Read<T>(string path) where T : class
    {
        try
        {
            if (File.Exists(path)) return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options);
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"{Path.GetFileName(path)} illisible : {e.Message}");
        }
        return null;
    }

    private static void Write(string path, object value)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Serializing to a temporary file first means a failed write leaves the existing file
            // untouched; the copy then overwrites it and the temporary file is removed.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(value, value.GetType(), Options));
            File.Copy(tmp, path, true);
            File.Delete(tmp);
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"Écriture de {Path.GetFileName(path)} impossible : {e.Message}");
        }
    }
}
