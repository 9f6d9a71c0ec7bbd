// Stand-in for BepInEx, the plug-in loader the game runs under: the plug-in attributes,
// BaseUnityPlugin with its Config and Logger, a configuration file that really reads and writes
// the plug-in's .cfg, and a log source that writes to the console. Only what the plug-in calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The Version argument is dropped here, while BepInEx parses it into the plug-in's
        /// Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        /// <summary>
        /// The process name is ignored, so the plug-in loads in any process, whereas BepInEx skips
        /// plug-ins whose listed processes do not match.
        /// </summary>
        public BepInProcess(string ProcessName) { }
    }

    public abstract class BaseUnityPlugin
    {
        /// <summary>
        /// The settings live in BepInEx/config/GUID.cfg below the current folder; the log source
        /// is named after the plug-in.
        /// </summary>
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// An INI-like file: "[Section]" lines, then "Key = Value" lines; "#" starts a comment.
    /// </summary>
    public class ConfigFile
    {
        readonly string path;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        Dictionary<string, string> values;

        public ConfigFile(string path)
        {
            this.path = path;
            values = Read();
        }

        /// <summary>Takes the key's value from the file, or writes the default into it.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            // Binding the same section and key again adds a second entry here, whereas BepInEx
            // hands back the entry already bound.
            entries.Add(entry);
            if (values.TryGetValue(entry.Id, out var text)) entry.Parse(text);
            else
            {
                values[entry.Id] = entry.Text;
                Save();
            }
            return entry;
        }

        /// <summary>Re-reads the file into every bound entry, so edits made on disk show.</summary>
        public void Reload()
        {
            values = Read();
            foreach (var entry in entries)
                if (values.TryGetValue(entry.Id, out var text)) entry.Parse(text);
        }

        Dictionary<string, string> Read()
        {
            var read = new Dictionary<string, string>();
            if (!File.Exists(path)) return read;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    var split = line.IndexOf('=');
                    read[section + "." + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
            }
            return read;
        }

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (var section in values.Keys.GroupBy(id => id.Substring(0, id.IndexOf('.'))))
            {
                lines.Add("[" + section.Key + "]");
                foreach (var id in section)
                {
                    var entry = entries.FirstOrDefault(e => e.Id == id);
                    lines.Add("");
                    if (entry != null) lines.Add("## " + entry.Description.Description);
                    lines.Add(id.Substring(section.Key.Length + 1) + " = " + values[id]);
                }
                lines.Add("");
            }
            File.WriteAllLines(path, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Id = section + "." + key;
            Description = description;
        }

        internal string Id { get; }
        internal ConfigDescription Description { get; }
        internal abstract string Text { get; }
        internal abstract void Parse(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, description)
        {
            Value = defaultValue;
        }

        /// <summary>
        /// Setting Value neither clamps it nor saves the file here, unlike BepInEx, which writes
        /// the .cfg on each set by default.
        /// </summary>
        public T Value { get; set; }
        internal override string Text => Convert.ToString(Value, CultureInfo.InvariantCulture);
        internal override void Parse(string text) =>
            Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// acceptableValues is dropped, so values read or set are never clamped, whereas BepInEx
        /// clamps each entry to its AcceptableValueRange.
        /// </summary>
        public ConfigDescription(string description, object acceptableValues)
        {
            Description = description;
        }

        public string Description { get; }
    }

    /// <summary>Only holds the range; the plug-in clamps values itself.</summary>
    public sealed class AcceptableValueRange<T>
    {
        public AcceptableValueRange(T minValue, T maxValue) { }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string source;

        public ManualLogSource(string source)
        {
            this.source = source;
        }

        public void LogInfo(object data) => Console.WriteLine("[Info   :" + source + "] " + data);
        public void LogError(object data) => Console.WriteLine("[Error  :" + source + "] " + data);
    }
}
