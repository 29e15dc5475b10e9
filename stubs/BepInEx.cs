// Stand-in for BepInEx, the mod loader that hosts the plugin: its plugin attribute and base class,
// its paths, its log, and its configuration files, which it reads and writes for real in
// BepInEx's text form ([Section], "## description", "Key = Value"). Also HarmonyX's
// UnpatchSelf, which the real Lib.Harmony lacks. Only the members that the plugin and the example
// host use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is dropped here, unlike in BepInEx, whose attribute parses it and keeps it as a
        /// Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName) => _sourceName = sourceName;

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        /// <summary>
        /// Writes straight to standard output, unlike BepInEx's ManualLogSource, which raises a log
        /// event for its listeners.
        /// </summary>
        private void Log(string level, object data) => System.Console.WriteLine($"[{level,-7}:{_sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// No check here that minValue is below maxValue, unlike BepInEx, which throws
        /// ArgumentException otherwise.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) { return MinValue; }
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, string section, string key, ConfigDescription description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue()
        {
            object value = BoxedValue;
            if (value is bool flag) { return flag ? "true" : "false"; }
            return value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? string.Empty;
        }

        /// <summary>Sets the value from its text; text that doesn't parse leaves it as it was.</summary>
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = SettingType == typeof(string) ? value
                    : SettingType == typeof(bool) ? bool.Parse(value)
                    : SettingType.IsEnum ? Enum.Parse(SettingType, value, true)
                    : SettingType == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(value)
                    : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception exception) when (exception is FormatException || exception is ArgumentException || exception is OverflowException)
            {
                System.Console.WriteLine($"[Warning:BepInEx] Config value of setting \"{Section}.{Key}\" could not be parsed and will be ignored: {value}");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, ConfigDescription description)
            : base(configFile, section, key, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                // Clamps, stores and saves on every set, even when the value is unchanged, and
                // raises no SettingChanged event. BepInEx instead returns early on an equal value
                // and otherwise raises SettingChanged.
                _value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (ConfigFile.SaveOnConfigSet) { ConfigFile.Save(); }
            }
        }

        public override Type SettingType => typeof(T);

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        // Entries of the file that nothing has bound: kept and written back as they were.
        private readonly Dictionary<(string, string), string> _orphans = new Dictionary<(string, string), string>();
        private readonly List<(string Section, string Key)> _order = new List<(string, string)>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) { Reload(); }
            if (saveOnInit) { Save(); }
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntryBase this[string section, string key] => _entries[(section, key)];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue((section, key), out ConfigEntryBase bound)) { return (ConfigEntry<T>)bound; }
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            _entries.Add((section, key), entry);
            Track(section, key);
            if (_orphans.Remove((section, key), out string text)) { WithoutSaving(() => entry.SetSerializedValue(text)); }
            return entry;
        }

        public void Reload()
        {
            _orphans.Clear();
            string section = string.Empty;
            foreach (string line in File.ReadAllLines(ConfigFilePath))
            {
                string trimmed = line.Trim();
                int split = trimmed.IndexOf('=');
                if (trimmed.StartsWith("[") && trimmed.EndsWith("]")) { section = trimmed.Substring(1, trimmed.Length - 2); }
                if (trimmed.StartsWith("#") || split <= 0) { continue; }
                string key = trimmed.Substring(0, split).Trim();
                string value = trimmed.Substring(split + 1).Trim();
                Track(section, key);
                if (_entries.TryGetValue((section, key), out ConfigEntryBase entry)) { WithoutSaving(() => entry.SetSerializedValue(value)); }
                else { _orphans[(section, key)] = value; }
            }
        }

        /// <summary>
        /// Writes only descriptions and values, unlike BepInEx, which also writes a header and
        /// lines for each setting's type, default value and acceptable values.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            var lines = new List<string>();
            foreach (string section in _order.Select(entry => entry.Section).Distinct())
            {
                lines.Add("[" + section + "]");
                lines.Add(string.Empty);
                foreach ((string _, string key) in _order.Where(entry => entry.Section == section))
                {
                    if (_entries.TryGetValue((section, key), out ConfigEntryBase entry))
                    {
                        if (!string.IsNullOrEmpty(entry.Description?.Description)) { lines.Add("## " + entry.Description.Description); }
                        lines.Add(key + " = " + entry.GetSerializedValue());
                    }
                    else if (_orphans.TryGetValue((section, key), out string value)) { lines.Add(key + " = " + value); }
                    else { continue; }
                    lines.Add(string.Empty);
                }
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }

        private void Track(string section, string key)
        {
            if (!_order.Contains((section, key))) { _order.Add((section, key)); }
        }

        private void WithoutSaving(Action action)
        {
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try { action(); }
            finally { SaveOnConfigSet = save; }
        }
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            _keys = new[] { mainKey }.Concat(modifiers).ToArray();
        }

        public KeyCode MainKey => _keys != null ? _keys[0] : KeyCode.None;

        public IEnumerable<KeyCode> Modifiers => _keys?.Skip(1) ?? Enumerable.Empty<KeyCode>();

        /// <summary>The main key went down in this frame while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString() => string.Join(" + ", _keys ?? new KeyCode[0]);

        public static KeyboardShortcut Deserialize(string str)
        {
            KeyCode[] keys = str.Split('+').Select(part => part.Trim()).Where(part => part.Length > 0)
                .Select(part => (KeyCode)Enum.Parse(typeof(KeyCode), part, true)).ToArray();
            return keys.Length == 0 ? default(KeyboardShortcut) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>HarmonyX's UnpatchSelf: takes off every patch made under this instance's Id, and no other.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
