/*
 * Stand-in for the BepInEx 5 loader: plugin attributes, BaseUnityPlugin with its logger and config
 * file, keyboard shortcuts, the Chainloader that creates plugins and sends them Unity's messages,
 * and the UnpatchSelf that BepInEx's own Harmony has.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string guid, string name, string version) : Attribute
    {
        public string GUID { get; } = guid;
        public string Name { get; } = name;
        public string Version { get; } = version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInIncompatibility(string guid) : Attribute
    {
        public string IncompatibilityGUID { get; } = guid;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;

        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A config file of [Section] groups of "Key = value" lines, each entry's description as a comment.</summary>
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _saved = new();
        private readonly List<ConfigEntryBase> _entries = new();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path))
                return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']'))
                    section = line[1..^1];
                else if (!line.StartsWith('#') && line.IndexOf('=') is int at and > 0)
                    _saved[(section, line[..at].Trim())] = line[(at + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>A key bound before gives its entry again; else the saved value or the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (_entries.Find(e => e.Section == section && e.Key == key) is ConfigEntry<T> bound)
                return bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_saved.TryGetValue((section, key), out string text))
                entry.SetSerializedValue(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            // The BepInEx file also starts with a header and writes each setting's type, default
            // value and acceptable values under its description. This stub writes only the
            // description and the key.
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            using var writer = new StreamWriter(_path);
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                writer.WriteLine($"[{group.Key}]");
                foreach (var entry in group)
                {
                    writer.WriteLine();
                    writer.WriteLine("## " + entry.Description?.Description);
                    writer.WriteLine($"{entry.Key} = {entry.GetSerializedValue()}");
                }
                writer.WriteLine();
            }
        }
    }

    public sealed class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    /// <summary>
    /// There is no check here that the minimum is below the maximum, unlike BepInEx, which throws
    /// ArgumentException.
    /// </summary>
    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value) =>
            minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
    }

    public abstract class ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
    {
        public ConfigFile ConfigFile { get; } = file;
        public string Section { get; } = section;
        public string Key { get; } = key;
        public ConfigDescription Description { get; } = description;

        public abstract string GetSerializedValue();
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description) => _value = Within(defaultValue);

        public event EventHandler SettingChanged;

        /// <summary>Kept inside the acceptable range; a new value saves the file and raises SettingChanged.</summary>
        public T Value
        {
            get => _value;
            set
            {
                value = Within(value);
                if (Equals(value, _value))
                    return;
                _value = value;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private T Within(T value) => Description?.AcceptableValues is { } range ? (T)range.Clamp(value) : value;

        public override string GetSerializedValue() => _value switch
        {
            KeyboardShortcut shortcut => shortcut.Serialize(),
            bool flag => flag ? "true" : "false",
            _ => Convert.ToString(_value, CultureInfo.InvariantCulture),
        };

        public override void SetSerializedValue(string value) =>
            _value = Within(typeof(T) == typeof(KeyboardShortcut)
                ? (T)(object)KeyboardShortcut.Deserialize(value)
                : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture));
    }

    /// <summary>A main key and the modifiers held with it, written "D + LeftControl".</summary>
    public readonly struct KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
    {
        public KeyCode MainKey { get; } = mainKey;
        public IEnumerable<KeyCode> Modifiers { get; } = modifiers;

        public static KeyboardShortcut Deserialize(string text)
        {
            // This splits only on '+' and throws on an unknown key name or empty text. BepInEx
            // also accepts other separators and, after logging an error, gives
            // KeyboardShortcut.Empty when parsing fails.
            var keys = text.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(Enum.Parse<KeyCode>).ToArray();
            return new KeyboardShortcut(keys[0], keys[1..]);
        }

        public string Serialize() => string.Join(" + ", Modifiers.Prepend(MainKey));

        /// <summary>The main key went down this frame while every modifier is held, whatever else is held.</summary>
        public bool IsDown() => Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Creates the [BepInPlugin] classes of an assembly and sends them Awake, Update and OnDestroy by name.</summary>
    public static class Chainloader
    {
        public static readonly List<BaseUnityPlugin> Plugins = new();

        public static void LoadPlugins(Assembly assembly)
        {
            // Every [BepInPlugin] type of this one assembly is created in reflection order.
            // BepInIncompatibility and dependencies are not checked here, whereas BepInEx skips a
            // plugin that is incompatible with a loaded one.
            foreach (var type in assembly.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
            {
                var plugin = (BaseUnityPlugin)Activator.CreateInstance(type);
                Plugins.Add(plugin);
                Send(plugin, "Awake");
            }
        }

        public static void Update() => Plugins.ForEach(p => Send(p, "Update"));

        public static void DestroyPlugins()
        {
            Plugins.ForEach(p => Send(p, "OnDestroy"));
            Plugins.Clear();
        }

        private static void Send(BaseUnityPlugin plugin, string message) =>
            plugin.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(plugin, null);
    }
}

namespace HarmonyLib
{
    /// <summary>BepInEx's Harmony has UnpatchSelf; Lib.Harmony has the UnpatchAll it hands on to.</summary>
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
