// Stand-in for BepInEx, the mod loader: the plug-in attributes, a logger that writes to the console,
// and a config file that is read and written where and as BepInEx keeps it. Not BepInEx itself.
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
        /// <summary>
        /// Version is dropped here, while BepInEx parses it into a System.Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// The GUID is ignored here, while BepInEx uses it to order plug-in loading.
        /// </summary>
        public BepInDependency(string DependencyGUID) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{source}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{source}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Reads "key = value" under "[section]"; a missing file is written with each bound default.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly bool existed;
        private readonly Dictionary<(string, string), string> values = new();
        private string lastSection;

        public ConfigFile(string path)
        {
            this.path = path;
            existed = File.Exists(path);
            if (!existed) { Directory.CreateDirectory(Path.GetDirectoryName(path)); return; }
            string section = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                int at = line.IndexOf('=');
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (at > 0 && !line.StartsWith("#")) values[(section, line.Substring(0, at).Trim())] = line.Substring(at + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Definition = new ConfigDefinition { Key = key }, Value = defaultValue };
            if (values.TryGetValue((section, key), out var text)) entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            // An existing file is never written to here, so a key bound later stays out of it.
            // BepInEx saves every bound entry.
            if (existed) return entry;
            var written = defaultValue is bool ? defaultValue.ToString().ToLowerInvariant() : defaultValue.ToString();
            File.AppendAllText(path, (section == lastSection ? "" : $"[{section}]\n\n") + $"## {description}\n{key} = {written}\n\n");
            lastSection = section;
            return entry;
        }
    }

    public sealed class ConfigDefinition
    {
        public string Key { get; internal set; }
    }

    public sealed class ConfigEntry<T>
    {
        public ConfigDefinition Definition { get; internal set; }
        /// <summary>
        /// Setting Value here only stores it, while BepInEx also raises SettingChanged and saves
        /// the file.
        /// </summary>
        public T Value { get; set; }
    }
}
