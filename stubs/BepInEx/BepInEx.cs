/*
 * Stand-in for the BepInEx mod loader, which can't be had here. Chainloader loads a plug-in dll,
 * creates its class marked BepInPlugin on a GameObject (the engine then calls its Awake) and
 * gives it a logger, its config file and its place on disk.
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
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// The dependency GUID and flags are dropped in this stub, unlike BepInEx, where the
        /// attribute keeps them and the chainloader uses them to order plug-ins and to refuse one
        /// whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public class PluginInfo
    {
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Chainloader.ConfigPath, meta.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Chainloader
    {
        /// <summary>The folder of the plug-ins' config files.</summary>
        public static string ConfigPath;

        public static BaseUnityPlugin Start(string pluginPath)
        {
            Type type = Assembly.LoadFile(pluginPath).GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            return (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(type);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Written with every bound entry, its default or the value read back from the file, under
    /// "[Section]" as "## description" and "Key = value".
    /// </summary>
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, string> read = new Dictionary<string, string>();
        readonly List<KeyValuePair<string, string>> written = new List<KeyValuePair<string, string>>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (!line.StartsWith("#") && eq > 0) read[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new ConfigEntry<T> { Value = defaultValue };
            string text;
            if (read.TryGetValue(section + "." + key, out text)) entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            written.Add(new KeyValuePair<string, string>(section, "## " + description + "\n" + key + " = " + Convert.ToString(entry.Value, CultureInfo.InvariantCulture)));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, string.Join("\n", written.GroupBy(e => e.Key).Select(g => "[" + g.Key + "]\n\n" + string.Join("\n\n", g.Select(e => e.Value)) + "\n")));
            return entry;
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;

        public ManualLogSource(string source) { this.source = source; }

        public void LogInfo(object data) { Console.WriteLine("[Info   : " + source + "] " + data); }
        /// <summary>
        /// Only LogInfo and LogWarning exist in this stub, while BepInEx's ManualLogSource also has
        /// LogError, LogDebug, LogFatal, LogMessage and Log.
        /// </summary>
        public void LogWarning(object data) { Console.WriteLine("[Warning: " + source + "] " + data); }
    }
}
