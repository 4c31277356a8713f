// Stand-in for BepInEx 6 for IL2CPP games: the plug-in attribute, BasePlugin, the config file, the
// log and the IL2CPP chainloader that loads a plug-in as BepInEx does. Only what the plug-in and its
// host call.
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) => (this.GUID, this.Name, this.Version) = (GUID, Name, Version);
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        /// <summary>BepInEx's own folder, beside the game; the host points it where it likes.</summary>
        public static string BepInExRootPath { get; set; } = Path.GetFullPath("BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public object Instance { get; set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;
        public ManualLogSource(string name) => _name = name;
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{_name}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{_name}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>
    /// A BepInEx .cfg file: "[Section]" headers, "## description" comments and "Key = Value"
    /// lines. A key missing from the file is appended with its default and description.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        public ConfigFile(string path) => _path = path;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string current = null, text = null;
            if (File.Exists(_path))
                foreach (var raw in File.ReadAllLines(_path))
                {
                    var line = raw.Trim();
                    var eq = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) current = line[1..^1];
                    else if (current == section && !line.StartsWith("#") && eq > 0 && line[..eq].Trim() == key)
                        text = line[(eq + 1)..].Trim();
                }
            if (text == null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                File.AppendAllText(_path, $"[{section}]\n\n## {description}\n# Default value: {defaultValue}\n{key} = {defaultValue}\n\n");
                return new ConfigEntry<T> { Value = defaultValue };
            }
            var value = typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T));
            return new ConfigEntry<T> { Value = (T)value };
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; internal set; }
        public ConfigFile Config { get; internal set; }

        public abstract void Load();

        /// <summary>Adds the behaviour to the plug-in's object, through its IL2CPP constructor.</summary>
        public T AddComponent<T>() where T : MonoBehaviour => (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
    }

    public class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new();
        public Dictionary<string, PluginInfo> Plugins { get; } = new();

        /// <summary>Creates the plug-in, gives it its log and config file, registers it, then calls Load.</summary>
        public BasePlugin Load(Type type)
        {
            var meta = type.GetCustomAttribute<BepInPlugin>();
            var plugin = (BasePlugin)Activator.CreateInstance(type);
            plugin.Log = new ManualLogSource(meta.Name);
            plugin.Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
            Plugins[meta.GUID] = new PluginInfo { Metadata = meta, Instance = plugin };
            plugin.Load();
            return plugin;
        }
    }
}
