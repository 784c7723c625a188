// Stand-in for BepInEx, the plug-in loader: the plug-in attributes, the base plug-in class, the paths,
// a real config file and a log source. Written from what the plug-in calls; not BepInEx's own code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    /// <summary>
    /// Only declares the dependency; the stand-in loader does not order plug-ins by it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { SoftDependency = 2 }
        public BepInDependency(string guid, DependencyFlags flags) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// The log source is named after the plug-in and its config file is GUID.cfg under Paths.ConfigPath.
        /// </summary>
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// Set by the host before any plug-in loads.
        /// </summary>
        public static string BepInExRootPath { get; set; }
        public static string ConfigPath { get { return Path.Combine(BepInExRootPath, "config"); } }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A file of [Section] headers and "Key = value" lines. Values the user wrote are read when the file is
    /// opened; every Bind writes the file again with each bound setting, its description and its default.
    /// </summary>
    public class ConfigFile
    {
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        private readonly string _path;
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly List<(string section, string key, string description, string defaultValue, Func<string> value)> _bound =
            new List<(string, string, string, string, Func<string>)>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _read[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (_read.TryGetValue(section + "." + key, out string text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), IC); }
                catch (FormatException) { }
            }
            _bound.Add((section, key, description, Text(defaultValue), () => Text(entry.Value)));
            Save();
            return entry;
        }

        private static string Text(object value)
        {
            return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, IC);
        }

        private void Save()
        {
            var sb = new StringBuilder();
            string section = null;
            foreach (var s in _bound)
            {
                if (s.section != section) sb.Append(section == null ? "" : "\n").Append("[" + s.section + "]\n");
                section = s.section;
                sb.Append("\n## " + s.description + "\n# Default value: " + s.defaultValue + "\n" + s.key + " = " + s.value() + "\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, sb.ToString());
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Writes each line to the console and to LogOutput.log in the BepInEx root, which starts anew each launch.
    /// </summary>
    public class ManualLogSource
    {
        private static StreamWriter _file;
        private readonly string _name;

        public ManualLogSource(string name) { _name = name; }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        private void Log(string level, object data)
        {
            string line = "[" + level + ":" + _name + "] " + data;
            Console.WriteLine(line);
            if (_file == null) _file = new StreamWriter(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), false) { AutoFlush = true };
            _file.WriteLine(line);
        }
    }
}
