/*
 * Plain stand-in for the BepInEx mod loader's plug-in API, which can't be had here: the plug-in
 * base class with its logger and config file, the BepInPlugin attribute, config entries bound
 * from BepInEx/config/<GUID>.cfg under the working folder, and a console log source.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException("A plug-in needs the BepInPlugin attribute.");
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Only four levels here; BepInEx's LogLevel is a flags enum that also has None, Fatal, Message
    /// and All.
    /// </summary>
    public enum LogLevel { Error, Warning, Info, Debug }

    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        /// <summary>Raised for every line, so a host can collect what the plug-in logs.</summary>
        public static event Action<LogLevel, string> Logged;

        public void Log(LogLevel level, object data)
        {
            Console.WriteLine("[" + level + " :" + SourceName + "] " + data);
            Logged?.Invoke(level, data?.ToString());
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Unlike BepInEx, this stub does not check that the minimum lies below the maximum;
        /// BepInEx throws an ArgumentException when it does not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public sealed class ConfigEntry<T>
    {
        private T value;

        internal ConfigEntry(T defaultValue, ConfigDescription description)
        {
            DefaultValue = defaultValue;
            Description = description;
            Value = defaultValue;
        }

        public T DefaultValue { get; }
        public ConfigDescription Description { get; }

        /// <summary>Every value set is clamped into the acceptable range.</summary>
        public T Value
        {
            get => value;
            set => this.value = Description?.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();

        /// <summary>Reads an INI file with [Section] headers and "Key = value" lines, if it exists.</summary>
        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int split = line.IndexOf('=');
                if (split > 0) saved[section + "." + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
            }
        }

        /// <summary>
        /// Each call makes a new entry, and nothing is ever written back to the file. BepInEx
        /// instead returns the existing entry for a key bound before and saves the file with its
        /// defaults.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = new ConfigEntry<T>(defaultValue, configDescription);
            if (saved.TryGetValue(section + "." + key, out string text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            return entry;
        }
    }
}
