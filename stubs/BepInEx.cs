// Stand-in for BepInEx 5 (BepInEx, BepInEx.Configuration, BepInEx.Logging, BepInEx.Bootstrap): the
// plug-in attribute, BaseUnityPlugin with its Info, Config and Logger, a .cfg file named after the
// GUID, and a log that prints to the console. The host plays the chainloader's part.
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public sealed class PluginInfo
    {
        /// <summary>The path of the plug-in's DLL.</summary>
        public string Location { get; set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info) ? info
                : new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The loaded plug-ins by GUID, filled by the chainloader before it creates each one.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only changes this object and never writes the file, whereas BepInEx
        /// saves the .cfg on each change while its SaveOnConfigSet is on, as it is by default.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>
    /// A .cfg file of [Section] headers and "Key = Value" lines. Bind takes the value in the file,
    /// or writes the default where the file has none.
    /// </summary>
    public sealed class ConfigFile
    {
        readonly string path;
        readonly List<(string Section, string Key)> keys = new List<(string, string)>();
        readonly Dictionary<(string, string), string> values = new Dictionary<(string, string), string>();
        readonly Dictionary<(string, string), string> comments = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            string section = "";
            if (File.Exists(path))
                foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
                {
                    int equals = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && equals > 0) Remember((section, line.Substring(0, equals).Trim()), line.Substring(equals + 1).Trim());
                }
            if (saveOnInit) Save();
        }

        void Remember((string, string) key, string value)
        {
            if (!values.ContainsKey(key)) keys.Add(key);
            values[key] = value;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var id = (section, key);
            var entry = new ConfigEntry<T> { Value = defaultValue };
            // Convert.ToString writes a bool as True or False, where BepInEx's TOML converter
            // writes true or false; reading back works either way because Convert.ChangeType
            // parses both cases.
            string text = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            comments[id] = "## " + description + Environment.NewLine + "# Setting type: " + typeof(T).Name + Environment.NewLine + "# Default value: " + text;
            if (values.TryGetValue(id, out var written))
                try { entry.Value = (T)Convert.ChangeType(written, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            else { Remember(id, text); Save(); }
            return entry;
        }

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            var lines = new List<string>();
            foreach (var group in keys.GroupBy(k => k.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var id in group)
                {
                    lines.Add("");
                    if (comments.TryGetValue(id, out var comment)) lines.Add(comment);
                    lines.Add(id.Key + " = " + values[id]);
                }
                lines.Add("");
            }
            File.WriteAllLines(path, lines);
        }
    }
}
