/*
 * Stand-in for the BepInEx plugin loader's assembly (BepInEx, BepInEx.Logging,
 * BepInEx.Configuration); it holds only what the mod calls. A plugin built on BaseUnityPlugin gets
 * its Info, a Logger printing "[Level  :Name] text" lines to standard output, and a Config that
 * really reads and writes <Paths.ConfigPath>/<GUID>.cfg in the loader's text format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Names the plugin; the loader reads it off the plugin class.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    /// <summary>Declares another plugin this one needs; the stand-in loads nothing else, so it is only kept.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    /// <summary>What the loader knows of a loaded plugin: its attribute and the file it came from.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    /// <summary>Folders of the loader; the host may point ConfigPath elsewhere before it adds a plugin.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    /// <summary>
    /// Base of every plugin. The constructor does what the loader does before Awake: it reads the
    /// concrete class's [BepInPlugin] and gives the plugin its Info, Logger and Config.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>A named log source; each line goes to standard output as "[Level  :Source] text".</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        void Write(string level, object data) { Console.WriteLine($"[{level,-7}:{SourceName}] {data}"); }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// One .cfg file. Values read from the file wait as orphans until a Bind claims them, so a
    /// setting keeps its edited value across starts; every Bind and every changed value rewrites
    /// the file, orphans included.
    /// </summary>
    public class ConfigFile
    {
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();
        readonly BepInPlugin owner;
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Load();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>Binding the same section and key again returns the entry already made.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (entries.TryGetValue((section, key), out var old)) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            entries[(section, key)] = entry;
            if (orphans.TryGetValue((section, key), out var text)) { orphans.Remove((section, key)); entry.SetSerializedValue(text); }
            Save();
            return entry;
        }

        void Load()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) orphans[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var all = entries.Select(e => (e.Key, e.Value, "")).Concat(orphans.Select(o => (o.Key, (ConfigEntryBase)null, o.Value)));
            using (var w = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false)))
            {
                if (owner != null) w.Write($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n\n");
                foreach (var section in all.GroupBy(x => x.Key.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    w.Write("[" + section.Key + "]\n");
                    foreach (var (key, entry, text) in section)
                    {
                        w.Write("\n");
                        entry?.WriteDescription(w);
                        w.Write(key.Item2 + " = " + (entry != null ? entry.GetSerializedValue() : text) + "\n");
                    }
                    w.Write("\n");
                }
            }
        }
    }

    /// <summary>The untyped side of an entry, which the file reads and writes as text.</summary>
    public abstract class ConfigEntryBase
    {
        internal readonly string Section, Key;
        internal readonly ConfigDescription Description;
        internal readonly object DefaultValue;
        internal abstract Type SettingType { get; }
        internal abstract object BoxedValue { get; set; }

        internal ConfigEntryBase(string section, string key, object defaultValue, ConfigDescription description)
        {
            Section = section; Key = key; DefaultValue = defaultValue; Description = description;
        }

        internal static string ToText(object value)
        {
            return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal string GetSerializedValue() { return ToText(BoxedValue); }

        /// <summary>A value that does not parse is reported and ignored, as the loader does.</summary>
        internal void SetSerializedValue(string text)
        {
            try { BoxedValue = SettingType == typeof(string) ? text : SettingType.IsEnum ? Enum.Parse(SettingType, text, true) : Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture); }
            catch (Exception e) { Console.WriteLine($"[Warning:BepInEx] Config value of setting \"{Section}.{Key}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {text}"); }
        }

        internal void WriteDescription(TextWriter w)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (var line in Description.Description.Split('\n')) w.Write("## " + line.TrimEnd('\r') + "\n");
            w.Write("# Setting type: " + SettingType.Name + "\n# Default value: " + ToText(DefaultValue) + "\n");
            if (Description.AcceptableValues != null) w.Write(Description.AcceptableValues.ToDescriptionString() + "\n");
        }
    }

    /// <summary>A typed setting; setting Value clamps it to its acceptable range and saves the file when it changed.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T typed;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, defaultValue, description)
        {
            this.file = file;
            typed = Clamp(defaultValue);
        }

        T Clamp(T v) { return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v; }

        public T Value
        {
            get { return typed; }
            set
            {
                value = Clamp(value);
                if (Equals(typed, value)) return;
                typed = value;
                file.Save();
            }
        }

        internal override Type SettingType => typeof(T);
        internal override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    /// <summary>The comment written above a setting, and the values it may take.</summary>
    public class ConfigDescription
    {
        internal readonly string Description;
        internal readonly AcceptableValueBase AcceptableValues;
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description; AcceptableValues = acceptableValues;
        }
    }

    /// <summary>Limits what a setting accepts; out-of-range values are pulled back in.</summary>
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
        internal override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(min) < 0 ? min : v.CompareTo(max) > 0 ? max : v;
        }
        internal override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigEntryBase.ToText(min) + " to " + ConfigEntryBase.ToText(max);
        }
    }
}
