// Stand-in for BepInEx, the plugin loader: the plugin attributes, its paths, the base plugin class
// with its settings file and log. A setting missing from the .cfg is written with its default and
// description; one the user set there is read back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// The version argument is dropped here, while BepInEx parses it and keeps it on the
        /// attribute as Version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are ignored, so no dependency is ever checked; BepInEx keeps the GUID and
        /// flags and skips a plugin whose hard dependency is not loaded.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths
    {
        /// BepInEx/config under the game folder; set by the host.
        public static string ConfigPath { get; set; } = "";
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).Single();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value writes nothing here, so the file only changes at the next Bind; BepInEx by
        /// default saves the file whenever a bound value is set.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly string m_path;
        private readonly Dictionary<(string, string), string> m_userValues = new Dictionary<(string, string), string>();
        private readonly List<(string Section, string Key, string Description, Func<string> Value)> m_bound = new List<(string, string, string, Func<string>)>();

        public ConfigFile(string path, bool saveOnInit)
        {
            m_path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    m_userValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (m_userValues.TryGetValue((section, key), out var text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            m_bound.Add((section, key, $"{description}\n# Setting type: {typeof(T).Name}\n# Default value: {Show(defaultValue)}", () => Show(entry.Value)));
            Save();
            return entry;
        }

        private static string Show(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);

        private void Save()
        {
            var sb = new StringBuilder();
            foreach (var group in m_bound.GroupBy(b => b.Section))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var b in group)
                    sb.Append("## ").Append(b.Description).Append('\n').Append(b.Key).Append(" = ").Append(b.Value()).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            File.WriteAllText(m_path, sb.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_source;
        public ManualLogSource(string source) { m_source = source; }
        public void LogInfo(object data) => StandIn.Print($"[Info:{m_source}] {data}");
        public void LogWarning(object data) => StandIn.Print($"[Warning:{m_source}] {data}");
        public void LogError(object data) => StandIn.Print($"[Error:{m_source}] {data}");
    }
}
