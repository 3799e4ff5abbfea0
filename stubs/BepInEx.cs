// Stand-in for BepInEx, the mod loader that loads Valheim plugins: its attributes, BaseUnityPlugin, config files, console
// logging and the chainloader's plugin list, plus Chainloader.Load, which plays the chainloader for the start and the tests.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = new Version(version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInProcess(string processName) : Attribute
    {
        public string ProcessName => processName;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// The minimum version and the flags are ignored here, unlike BepInEx, which keeps them as
        /// MinimumVersion and Flags. Every dependency is therefore handled alike.
        /// </summary>
        public BepInDependency(string dependencyGUID, string minimumVersion) => DependencyGUID = dependencyGUID;
        public BepInDependency(string dependencyGUID, DependencyFlags flags) => DependencyGUID = dependencyGUID;

        public string DependencyGUID { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; init; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // No Config is made here, unlike BepInEx, whose BaseUnityPlugin also creates its
            // Config file in the config folder.
            Info = new PluginInfo { Metadata = GetType().GetCustomAttribute<BepInPlugin>() };
            Logger = new ManualLogSource(Info.Metadata.Name);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>Lists the plugins, then adds them to one manager object, each after the plugins it depends on.</summary>
        public static GameObject Load(params Type[] plugins)
        {
            var byGuid = plugins.ToDictionary(plugin => plugin.GetCustomAttribute<BepInPlugin>().GUID);
            foreach (var pair in byGuid) PluginInfos[pair.Key] = new PluginInfo { Metadata = pair.Value.GetCustomAttribute<BepInPlugin>() };
            var manager = new GameObject("BepInEx_Manager");
            var added = new HashSet<Type>();
            void Add(Type plugin)
            {
                if (!added.Add(plugin)) return;
                foreach (var dependency in plugin.GetCustomAttributes<BepInDependency>())
                    if (byGuid.TryGetValue(dependency.DependencyGUID, out var other)) Add(other);
                manager.AddComponent(plugin);
            }
            foreach (var plugin in plugins) Add(plugin);
            return manager;
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level}: {sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition(string section, string key)
    {
        public string Section => section;
        public string Key => key;
    }

    public abstract class ConfigEntryBase(ConfigFile file, ConfigDefinition definition, string description)
    {
        public ConfigFile ConfigFile => file;
        public ConfigDefinition Definition => definition;
        public string Description => description;
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T>(ConfigFile file, ConfigDefinition definition, T value, string description)
        : ConfigEntryBase(file, definition, description)
    {
        private T _value = value;

        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue => _value;
    }

    /// <summary>A settings file of [Section] and Key = value lines; one made with saveOnInit is written at once and on each change.</summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _read = new();
        private readonly List<ConfigEntryBase> _entries = new();
        private readonly bool _saveOnChange;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            // Saving on change follows saveOnInit here, unlike BepInEx, whose SaveOnConfigSet is a
            // separate property that defaults to true.
            _saveOnChange = saveOnInit;
            string section = "";
            if (File.Exists(configPath))
                foreach (var line in File.ReadAllLines(configPath).Select(line => line.Trim()))
                {
                    int equals = line.IndexOf('=');
                    if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                    else if (!line.StartsWith('#') && equals > 0) _read[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
                }
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            // A value that Convert.ChangeType cannot read throws here, unlike BepInEx, which keeps
            // the default. A key bound twice gives a second entry here, where BepInEx returns the
            // first.
            T value = _read.TryGetValue((section, key), out var raw)
                ? (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), value, description);
            _entries.Add(entry);
            OnSettingChanged();
            return entry;
        }

        internal void OnSettingChanged()
        {
            if (_saveOnChange) Save();
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (var section in _entries.GroupBy(entry => entry.Definition.Section))
            {
                text.AppendLine("[" + section.Key + "]").AppendLine();
                foreach (var entry in section)
                {
                    if (entry.Description != null) text.AppendLine("## " + entry.Description);
                    text.AppendLine(entry.Definition.Key + " = " + Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture)).AppendLine();
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX, the Harmony that BepInEx ships, can unpatch its own instance; the served Lib.Harmony does it by ID.</summary>
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
