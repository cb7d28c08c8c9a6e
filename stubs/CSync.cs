// Stand-in for CSync, the settings sync library. It does not sync: each peer reads its own settings file.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using CSync.Lib;

namespace CSync.Lib
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SyncedEntryField : Attribute
    {
    }

    public class SyncedEntry<T>
    {
        public SyncedEntry(ConfigEntry<T> entry)
        {
            Entry = entry;
        }

        public ConfigEntry<T> Entry { get; }

        public T LocalValue
        {
            get => Entry.Value;
            set => Entry.Value = value;
        }

        /// <summary>
        /// In this stub Value is only the local setting; in CSync, a client's Value is the synced
        /// value sent by the host.
        /// </summary>
        public T Value
        {
            get => LocalValue;
            set => LocalValue = value;
        }
    }

    public class SyncedConfig2<T> where T : SyncedConfig2<T>
    {
        public SyncedConfig2(string guid)
        {
            GUID = guid;
        }

        public string GUID { get; }
    }

    public static class ConfigManager
    {
        /// <summary>The registered configs; nothing is sent to other peers.</summary>
        public static List<object> Registered { get; } = new List<object>();

        public static void Register<T>(T config) where T : SyncedConfig2<T>
        {
            Registered.Add(config);
        }
    }
}

namespace CSync.Extensions
{
    public static class SyncedBindingExtensions
    {
        public static SyncedEntry<T> BindSyncedEntry<T>(this ConfigFile configFile, string section, string key, T defaultValue, string description)
        {
            return new SyncedEntry<T>(configFile.Bind(section, key, defaultValue, description));
        }

        public static SyncedEntry<T> BindSyncedEntry<T>(this ConfigFile configFile, string section, string key, T defaultValue, ConfigDescription description)
        {
            return new SyncedEntry<T>(configFile.Bind(section, key, defaultValue, description));
        }
    }
}
