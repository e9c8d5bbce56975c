/*
 * Stand-in for the BepInEx mod loader that hosts the plug-in: the plug-in attribute and base
 * class, a ConfigFile that reads and writes its .cfg file, log sources that write to the console,
 * and the chain loader that finds the plug-in class in its assembly and adds it to a GameObject.
 */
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Loads a plug-in assembly and adds each [BepInPlugin] class to the loader's own
        /// GameObject, which survives scene loads, so each plug-in's Awake runs.
        /// </summary>
        public static void Load(string assemblyPath)
        {
            Assembly assembly = Assembly.LoadFrom(assemblyPath);
            GameObject manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            // Each matching class is added with no check for duplicate GUIDs or for
            // BepInDependency and BepInProcess attributes, which the BepInEx chain loader applies
            // before it loads a plug-in.
            foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                manager.AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal object Default;
        internal abstract object Boxed { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile file;
        private T value;

        public T Value
        {
            get { return value; }
            set
            {
                // Every set rewrites the whole file, even when the value is unchanged. BepInEx
                // ignores a set to an equal value and raises SettingChanged, and this stub has no
                // such event.
                this.value = value;
                file.Save();
            }
        }

        internal T Initial { set { this.value = value; } }
        internal override object Boxed { get { return value; } }
    }

    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly bool saveOnInit;
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        /// <summary>Reads `key = value` lines under `[section]` headers; `#` lines are comments.</summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            this.saveOnInit = saveOnInit;
            if (!File.Exists(path))
            {
                return;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int split = line.IndexOf('=');
                    saved[section + "." + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T> { file = this, Section = section, Key = key, Description = description, Default = defaultValue, Initial = defaultValue };
            string text;
            if (saved.TryGetValue(section + "." + key, out text))
            {
                try
                {
                    entry.Initial = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                }
            }
            // Binding the same section and key a second time adds a second entry, so Save writes
            // that key twice. BepInEx returns the entry that is already bound.
            entries.Add(entry);
            if (saveOnInit)
            {
                Save();
            }
            return entry;
        }

        private static string Text(object value)
        {
            return value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            List<string> lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (ConfigEntryBase entry in group)
                {
                    lines.Add("");
                    lines.Add("## " + entry.Description);
                    lines.Add("# Default value: " + Text(entry.Default));
                    lines.Add(entry.Key + " = " + Text(entry.Boxed));
                }
                lines.Add("");
            }
            File.WriteAllLines(path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        private void Log(string level, object data)
        {
            Console.Out.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
    }
}
