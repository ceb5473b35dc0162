// Stand-in for the plug-in loader's API: the plug-in attribute, the plug-in base class with its
// config file and log, and a config file that keeps "key = value" lines under [section] headers.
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
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// The version argument is dropped in this stub, unlike BepInEx, which keeps it as the
        /// plug-in's Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
    }

    /// <summary>A plug-in behaviour; the loader sets ConfigFolder before it adds one.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public static string ConfigFolder { get; set; } = "config";
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault();
            string guid = info == null ? GetType().Name : info.GUID;
            // The file goes under the settable ConfigFolder here, while BepInEx places it in its
            // own config path.
            Config = new ConfigFile(Path.Combine(ConfigFolder, guid + ".cfg"));
            Logger = new ManualLogSource(info == null ? guid : info.Name);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes each line to the console, as the loader's console log does.</summary>
    public sealed class ManualLogSource
    {
        private readonly string sourceName;
        public ManualLogSource(string name) { sourceName = name; }
        /// <summary>
        /// Each line goes straight to the console in this stub, unlike BepInEx, which passes it to
        /// the registered log listeners.
        /// </summary>
        private void Log(string level, object data) { Console.WriteLine("[" + level + ": " + sourceName + "] " + data); }
        public void LogInfo(object data) { Log("Info   ", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error  ", data); }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal ConfigFile ConfigFile;
        internal abstract string Text { get; }
        internal abstract void Read(string text);
    }

    /// <summary>A changed value saves the file it belongs to; the same value set again does not.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public T Value
        {
            get => value;
            // This stub has no SettingChanged event, unlike BepInEx, which raises one whenever a
            // value changes.
            set { if (EqualityComparer<T>.Default.Equals(this.value, value)) return; this.value = value; ConfigFile?.Save(); }
        }
        internal override string Text => Convert.ToString(Value, CultureInfo.InvariantCulture);
        internal override void Read(string text)
        {
            try { Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text.Trim(), true) : (T)Convert.ChangeType(text.Trim(), typeof(T), CultureInfo.InvariantCulture); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { }
        }
    }

    /// <summary>Reads its file when made; Bind takes a stored value over the default and saves when it adds an entry; Save writes every entry.</summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly string ConfigFilePath;
        public ConfigFile(string path)
        {
            ConfigFilePath = path; string section = "";
            if (!File.Exists(path)) return;
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                    stored[section + "\n" + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var found = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (found != null) return found;
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = defaultValue };
            if (stored.TryGetValue(section + "\n" + key, out var text)) entry.Read(text);
            entry.ConfigFile = this; entries.Add(entry); Save(); return entry;
        }
        public void Save()
        {
            foreach (var e in entries) stored[e.Section + "\n" + e.Key] = e.Text;
            var dir = Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)); Directory.CreateDirectory(dir);
            var lines = new List<string>();
            foreach (var group in stored.GroupBy(p => p.Key.Split('\n')[0]).OrderBy(g => g.Key))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var p in group)
                {
                    var entry = entries.FirstOrDefault(e => e.Section + "\n" + e.Key == p.Key);
                    if (entry != null && !string.IsNullOrEmpty(entry.Description)) lines.Add("# " + entry.Description.Replace("\n", " "));
                    lines.Add(p.Key.Split('\n')[1] + " = " + p.Value);
                }
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
