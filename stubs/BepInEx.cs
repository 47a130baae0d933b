// Stand-in for the BepInEx mod loader: the plug-in attributes, the loader that registers and starts
// plug-ins, their settings and their logs, each doing its plain work.
using System;
using System.Collections.Generic;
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
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
            // Settings live only in memory here; in BepInEx the ConfigFile is a file named by the
            // plug-in's GUID in the config folder, read at start and saved when a setting changes.
            Config = new ConfigFile();
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static GameObject _manager;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Loads the given plug-ins as the loader loads the ones it finds: a dependency among them loads
        // first; each is registered by its GUID, then added to the manager object, which calls its Awake.
        public static void Start(params Type[] plugins)
        {
            if (!_manager) _manager = new GameObject("BepInEx_Manager");
            List<Type> waiting = plugins.ToList();
            while (waiting.Count > 0)
            {
                // A dependency that is not among the given types is passed over, so the plug-in
                // that needs it still loads; BepInEx does not load a plug-in whose hard dependency
                // is missing.
                Type next = waiting.First(plugin => !plugin.GetCustomAttributes<BepInDependency>().Any(
                    dependency => waiting.Any(other => Guid(other) == dependency.DependencyGUID)));
                waiting.Remove(next);
                PluginInfo info = new PluginInfo();
                PluginInfos[Guid(next)] = info;
                info.Instance = (BaseUnityPlugin)_manager.AddComponent(next);
            }
        }

        private static string Guid(Type plugin) => plugin.GetCustomAttribute<BepInPlugin>().GUID;
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, object> _entries = new Dictionary<string, object>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // Binding a section and key again returns the entry bound first, with its value.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (!_entries.TryGetValue(section + "." + key, out object entry))
                _entries[section + "." + key] = entry = new ConfigEntry<T>(defaultValue, configDescription);
            return (ConfigEntry<T>)entry;
        }
    }

    public class ConfigEntry<T>
    {
        internal ConfigEntry(T value, ConfigDescription description)
        {
            Value = value;
            Description = description;
        }

        /// <summary>
        /// The setter stores the value as given; in BepInEx the value is first clamped to the
        /// description's acceptable values, and SettingChanged is raised.
        /// </summary>
        public T Value { get; set; }
        public ConfigDescription Description { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase { }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        // One console line each, with the level and the source, as the loader's console shows it.
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }
}
