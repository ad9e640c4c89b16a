// Stand-in for BepInEx 5, the plugin loader: the plugin attribute, BaseUnityPlugin with its Logger
// and Config, log sources that write "[Level  :Source] text" lines to standard output, config files
// that users edit, and the loader's paths.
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
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = new Version(version);
        }
    }

    /// <summary>
    /// Unlike BepInEx, which writes "# Setting type" and "# Default value" lines under each
    /// description, this stub's ConfigFile.Save writes only the "##" description line and the key.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        private static string gameRoot;

        /// <summary>The game's folder: the working directory unless the host sets it.</summary>
        public static string GameRootPath
        {
            get => gameRoot ?? Directory.GetCurrentDirectory();
            set => gameRoot = value;
        }

        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");

        public static string ConfigPath
        {
            get
            {
                string path = Path.Combine(BepInExRootPath, "config");
                Directory.CreateDirectory(path);
                return path;
            }
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) =>
            Console.WriteLine($"[{level,-7}:{SourceName}] {data}");

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            this.file = file;
            this.value = value;
        }

        public T Value
        {
            get => value;
            set
            {
                this.value = value;
                file.Save();
            }
        }

        internal override string Text => ConfigFile.Write(value);
    }

    /// <summary>
    /// A settings file of [Section] headers and "Key = Value" lines, each setting under a "##" line
    /// with its description. Values the file holds win over the defaults; a setting it lacks is
    /// written with its default.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            bool found = read.TryGetValue((section, key), out string text) && TryRead(text, out value);
            var entry = new ConfigEntry<T>(this, found ? value : defaultValue)
                { Section = section, Key = key, Description = description };
            entries.Add(entry);
            if (!found) Save();
            return entry;
        }

        private static bool TryRead<T>(string text, out T value)
        {
            value = default;
            try
            {
                if (typeof(T).IsEnum) value = (T)Enum.Parse(typeof(T), text, true);
                else if (typeof(T) == typeof(bool)) value = (T)(object)bool.Parse(text);
                else value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                return false;
            }
        }

        internal static string Write(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>
        /// Unlike BepInEx, this Save writes no "# Setting type" or "# Default value" lines: each
        /// setting gets only its "##" description line, then "Key = Value".
        /// </summary>
        internal void Save()
        {
            var lines = new List<string>();
            var bound = new HashSet<(string, string)>(entries.Select(e => (e.Section, e.Key)));
            IEnumerable<string> sections = entries.Select(e => e.Section).Concat(read.Keys.Select(k => k.Item1)).Distinct();
            foreach (string section in sections)
            {
                lines.Add($"[{section}]");
                lines.Add("");
                foreach (ConfigEntryBase e in entries.Where(e => e.Section == section))
                {
                    lines.Add("## " + e.Description);
                    lines.Add($"{e.Key} = {e.Text}");
                    lines.Add("");
                }
                foreach (var k in read.Keys.Where(k => k.Item1 == section && !bound.Contains(k)))
                {
                    lines.Add($"{k.Item2} = {read[k]}");
                    lines.Add("");
                }
            }
            File.WriteAllLines(path, lines);
        }
    }
}
