/*
 * Stand-in for BepInEx, the plug-in loader: the plug-in attributes, BaseUnityPlugin with its
 * logger and config file, ManualLogSource, and the chainloader's list of installed plug-ins,
 * which the loader in examples/ fills. Only what this plug-in and that loader call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public BepInDependency(string dependencyGuid, DependencyFlags flags)
        {
            DependencyGUID = dependencyGuid;
            Flags = flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        // Where each plug-in's <Guid>.cfg is written; BepInEx keeps it under the game folder.
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            // Writes straight to standard output; in BepInEx the message goes to the registered
            // log listeners instead, such as the console and the log file.
            Console.Out.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only changes the property; in BepInEx it raises SettingChanged and,
        /// by default, saves the file.
        /// </summary>
        public T Value { get; set; }
    }

    // A plain text file of "[Section]" headers and "Key = value" lines, read when the plug-in is
    // created and written again, defaults filled in, on each Bind.
    public class ConfigFile
    {
        private readonly string m_path;
        private readonly Dictionary<(string, string), string> m_read = new Dictionary<(string, string), string>();
        private readonly List<(string Section, string Text)> m_entries = new List<(string, string)>();

        public ConfigFile(string path)
        {
            m_path = path;
            if (!File.Exists(path))
            {
                return;
            }
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    var parts = line.Split('=', 2);
                    m_read[(section, parts[0].Trim())] = parts[1].Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (m_read.TryGetValue((section, key), out var text))
            {
                // A value that does not convert throws here; BepInEx logs a warning and keeps the
                // default value.
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            // Binding the same section and key twice adds a second entry and writes the key twice;
            // BepInEx returns the entry already bound.
            m_entries.Add((section, $"## {description}\n# Default value: {defaultValue}\n{key} = {entry.Value}"));
            Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            using var writer = new StreamWriter(m_path);
            foreach (var group in m_entries.GroupBy(e => e.Section))
            {
                writer.WriteLine($"[{group.Key}]");
                foreach (var entry in group)
                {
                    writer.WriteLine();
                    writer.WriteLine(entry.Text);
                }
                writer.WriteLine();
            }
        }
    }
}
