// Stand-in for BepInEx, the mod loader: the plug-in attributes, a plug-in's logger and
// configuration file, and the loading of plug-ins.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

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
        // Named after the plug-in's own BepInPlugin attribute, as BepInEx does.
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static GameObject manager;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Registers the plug-in, then adds it to the manager object, which calls its Awake as
        // Unity does.
        public static BaseUnityPlugin Load(Type pluginType)
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
            var info = new PluginInfo();
            PluginInfos[metadata.GUID] = info;
            if (manager == null)
            {
                manager = new GameObject("BepInEx_Manager");
            }

            info.Instance = (BaseUnityPlugin)manager.AddComponent(pluginType);
            return info.Instance;
        }
    }
}

namespace BepInEx.Configuration
{
    // Reads `[Section]` and `Key = value` lines; `#` starts a comment. A missing file gives every
    // setting its default.
    public class ConfigFile
    {
        private readonly Dictionary<string, string> written = new Dictionary<string, string>();
        private readonly Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>();

        public ConfigFile(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }

            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                var split = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#") && split > 0)
                {
                    written[Key(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        // What an in-game configuration manager changes.
        public ConfigEntryBase this[string section, string key]
        {
            get { return entries[Key(section, key)]; }
        }

        /// <summary>
        /// BepInEx writes the configuration file back once a setting is bound, with the description
        /// as a comment above it; this stub ignores the description and never writes the file.
        /// Binding the same section and key twice here makes a new entry that replaces the first,
        /// whereas BepInEx hands back the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(defaultValue);
            if (written.TryGetValue(Key(section, key), out var text))
            {
                entry.SetSerializedValue(text);
            }

            entries[Key(section, key)] = entry;
            return entry;
        }

        private static string Key(string section, string key)
        {
            return section + "\n" + key;
        }
    }

    public abstract class ConfigEntryBase
    {
        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(T defaultValue)
        {
            value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return value; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value))
                {
                    return;
                }

                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override void SetSerializedValue(string text)
        {
            // Convert.ChangeType cannot produce an enum, so an enum setting found in the file
            // throws here, while BepInEx parses enums with its own type converters.
            Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string source)
        {
            this.source = source;
        }

        public void LogInfo(object data)
        {
            Console.WriteLine("[Info   :" + source + "] " + data);
        }

        public void LogWarning(object data)
        {
            Console.WriteLine("[Warning:" + source + "] " + data);
        }
    }
}
