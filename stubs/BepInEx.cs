// Stand-in for BepInEx: the plug-in base and attributes, config entries kept in memory, log
// sources that print, and a chainloader that loads the plug-ins of a DLL.
using System;
using System.Collections.Generic;
using System.Globalization;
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
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID;
        public DependencyFlags Flags;
        public BepInDependency(string dependencyGUID, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = dependencyGUID; Flags = flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public BaseUnityPlugin Instance;
        public string Location;
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected readonly ManualLogSource Logger;
        public readonly ConfigFile Config = new();
        protected BaseUnityPlugin() { Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name); }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new();
        private static GameObject _manager;
        private static readonly ManualLogSource Log = new("BepInEx");

        public static void Load(params string[] paths)
        {
            if (_manager == null)
            {
                _manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(_manager);
            }
            foreach (string path in paths)
                foreach (var type in Assembly.LoadFrom(path).GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin))))
                {
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    // Plug-ins load in the order of the paths and types given. BepInEx sorts all
                    // plug-ins by their dependencies first, so here a hard dependency must come
                    // from an earlier DLL or type.
                    if (meta == null || PluginInfos.ContainsKey(meta.GUID)) continue;
                    var missing = type.GetCustomAttributes<BepInDependency>()
                        .FirstOrDefault(d => d.Flags == BepInDependency.DependencyFlags.HardDependency && !PluginInfos.ContainsKey(d.DependencyGUID));
                    if (missing != null) { Log.LogError($"{meta.Name} needs {missing.DependencyGUID}; skipped."); continue; }
                    var info = PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = path };
                    Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                    info.Instance = (BaseUnityPlugin)_manager.AddComponent(type);
                }
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        public readonly List<ConfigEntryBase> Entries = new();
        /// <summary>
        /// Bind ignores section, key and description and keeps values only in memory, returning a
        /// new entry on every call. BepInEx saves to the config file, loads saved values and
        /// returns the existing entry on a repeated bind.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var e = new ConfigEntry<T>(defaultValue);
            Entries.Add(e);
            return e;
        }
    }

    public abstract class ConfigEntryBase
    {
        public object DefaultValue;
        public abstract object BoxedValue { get; set; }
        public void SetSerializedValue(string value) => BoxedValue = Convert.ChangeType(value, DefaultValue.GetType(), CultureInfo.InvariantCulture);
        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;
        public ConfigEntry(T defaultValue) { DefaultValue = _value = defaultValue; }
        public T Value
        {
            get => _value;
            set
            {
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public readonly string SourceName;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,11}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}
