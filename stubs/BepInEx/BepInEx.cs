// Stand-in for the BepInEx mod loader: only what the plug-in and the start use.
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
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version is ignored here, unlike BepInEx, whose attribute keeps it as its Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    /// <summary>The game's process that the plug-in is for; the start is the only process here.</summary>
    public sealed class BepInProcess : Attribute
    {
        /// <summary>
        /// The process name is dropped here, while BepInEx keeps it and loads the plug-in only in
        /// that process.
        /// </summary>
        public BepInProcess(string ProcessName) { }
    }

    /// <summary>The game's folders; the loader's start sets them.</summary>
    public static class Paths
    {
        public static string ManagedPath { get; set; }
        public static string ConfigPath { get; set; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string name;
        public ManualLogSource(string name) { this.name = name; }
        /// <summary>
        /// Messages go straight to standard output here, not to BepInEx's log listeners, which is
        /// what lets the tests read the log.
        /// </summary>
        public void LogInfo(object data) { Console.WriteLine("[Info   :" + name + "] " + data); }
        public void LogError(object data) { Console.WriteLine("[Error  :" + name + "] " + data); }
    }
}

namespace BepInEx.Unity.Mono
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>A setting of the file. Bare, it holds the text of a setting that no one has bound.</summary>
    public class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal virtual string Text { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; set; }
        /// <summary>Text that does not parse as T throws.</summary>
        internal override string Text
        {
            get { return Convert.ToString(Value, CultureInfo.InvariantCulture); }
            // A value that does not parse throws here, whereas BepInEx logs a warning and keeps
            // the setting's old value.
            set { Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture); }
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase { }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase
    {
        readonly T minValue, maxValue;
        /// <summary>
        /// Bound values are never clamped into this range here, unlike BepInEx.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { this.minValue = minValue; this.maxValue = maxValue; }
        public override string ToString() { return "Acceptable value range: From " + minValue + " to " + maxValue; }
    }

    /// <summary>A settings file: each setting under its [Section] as "Key = value", below its description.</summary>
    public class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path) { ConfigFilePath = path; Reload(); }
        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>Keeps a value that the file already holds, then writes the file.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription, Value = defaultValue };
            int held = entries.FindIndex(e => e.Section == section && e.Key == key);
            if (held < 0) entries.Add(entry);
            else { entry.Text = entries[held].Text; entries[held] = entry; }
            Save();
            return entry;
        }

        /// <summary>Reads the file again into the settings; a bound value that does not parse throws.</summary>
        public void Reload()
        {
            if (!File.Exists(ConfigFilePath)) return;
            string section = null;
            foreach (var line in File.ReadAllLines(ConfigFilePath).Select(l => l.Trim()))
            {
                int split = line.IndexOf('=');
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (split > 0 && !line.StartsWith("#"))
                {
                    var key = line.Substring(0, split).Trim();
                    var entry = entries.Find(e => e.Section == section && e.Key == key);
                    if (entry == null) entries.Add(entry = new ConfigEntryBase { Section = section, Key = key });
                    entry.Text = line.Substring(split + 1).Trim();
                }
            }
        }

        void Save()
        {
            var text = new StringBuilder();
            foreach (var section in entries.GroupBy(e => e.Section))
            {
                text.AppendLine("[" + section.Key + "]").AppendLine();
                foreach (var entry in section)
                {
                    if (entry.Description != null) text.AppendLine("## " + entry.Description.Description);
                    if (entry.Description?.AcceptableValues != null) text.AppendLine("# " + entry.Description.AcceptableValues);
                    text.AppendLine(entry.Key + " = " + entry.Text).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
