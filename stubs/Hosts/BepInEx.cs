// Stand-in for BepInEx, the plugin loader: BaseUnityPlugin (Logger, Config), the BepInPlugin and
// BepInDependency attributes, Chainloader (PluginInfos; loading a plugin = a GameObject with the plugin
// component added), a ConfigFile that reads and writes the plugin's plain .cfg, and a ManualLogSource
// that writes to the console.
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        /// <summary>Where plugins keep their .cfg files.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Info = Bootstrap.Chainloader.Describe(GetType());
            Logger = new ManualLogSource(Info.Metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), true);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        internal static PluginInfo Describe(Type t) => new PluginInfo
        {
            Metadata = t.GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException(t + " has no BepInPlugin attribute"),
            Location = t.Assembly.Location,
        };

        /// <summary>Registers a plugin that is present without loading code (a dependency such as ModNet).</summary>
        public static void Present(string guid, string name, string version) =>
            PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, name, version) };

        /// <summary>Loads a plugin the way BepInEx does: its hard dependencies must be present, then a GameObject gets the plugin component.</summary>
        public static BaseUnityPlugin Load(Type pluginType)
        {
            // A hard dependency that is not registered throws here. BepInEx itself logs an error,
            // skips that plugin and goes on loading the others.
            foreach (var dep in pluginType.GetCustomAttributes<BepInDependency>())
                if (dep.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !PluginInfos.ContainsKey(dep.DependencyGUID))
                    throw new InvalidOperationException($"{pluginType.Name} needs {dep.DependencyGUID}, which is not loaded.");
            var meta = pluginType.GetCustomAttribute<BepInPlugin>();
            // Each plugin gets its own GameObject, named by its GUID. BepInEx instead adds every
            // plugin's component to one shared manager object.
            var go = new GameObject(meta.GUID);
            UnityEngine.Object.DontDestroyOnLoad(go);
            var plugin = (BaseUnityPlugin)go.AddComponent(pluginType);
            PluginInfos[meta.GUID] = plugin.Info;
            plugin.Info.Instance = plugin;
            return plugin;
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public sealed class ManualLogSource
    {
        /// <summary>Every log line, for the host to print; the console by default.</summary>
        public static Action<string> Listener = Console.WriteLine;
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public void Log(LogLevel level, object data) => Listener?.Invoke($"[{level,-7}:{SourceName}] {data}");
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Describe();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub accepts any pair of bounds without checking them. BepInEx throws when minValue
        /// is not lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        internal override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        internal override string Describe() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal object DefaultBoxed;
        internal abstract object Boxed { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        internal ConfigFile File;
        public T Value
        {
            get => _value;
            set
            {
                // This stub saves the file on every set, even when the value has not changed.
                // Unlike BepInEx's entries, it raises no SettingChanged event.
                _value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                File?.Save();
            }
        }
        public T DefaultValue => (T)DefaultBoxed;
        internal override object Boxed { get => _value; set => _value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : (T)value; }
    }

    /// <summary>The plugin's .cfg: <c>[Section]</c> headers and <c>Key = Value</c> lines, comments with #.</summary>
    public sealed class ConfigFile
    {
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (System.IO.File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public void Reload()
        {
            _read.Clear();
            string section = "";
            foreach (var raw in System.IO.File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            foreach (var e in _entries)
                if (_read.TryGetValue((e.Section, e.Key), out var text)) e.Boxed = Parse(text, e.DefaultBoxed.GetType(), e.DefaultBoxed);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var existing = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return existing;
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription, DefaultBoxed = defaultValue };
            entry.Boxed = _read.TryGetValue((section, key), out var text) ? Parse(text, typeof(T), defaultValue) : defaultValue;
            _entries.Add(entry);
            Save();
            entry.File = this;
            return entry;
        }

        static object Parse(string text, Type t, object fallback)
        {
            try
            {
                if (t == typeof(string)) return text;
                if (t == typeof(bool)) return bool.Parse(text);
                return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
            }
            catch (FormatException) { return fallback; }
        }

        public void Save()
        {
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // No header naming the owning plugin and its GUID is written, unlike the file BepInEx
            // writes for a plugin.
            var lines = new List<string>();
            foreach (var group in _entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add($"[{group.Key}]");
                lines.Add("");
                foreach (var e in group)
                {
                    if (!string.IsNullOrEmpty(e.Description?.Description)) lines.Add("## " + e.Description.Description);
                    lines.Add($"# Setting type: {e.DefaultBoxed.GetType().Name}");
                    lines.Add($"# Default value: {Format(e.DefaultBoxed)}");
                    if (e.Description?.AcceptableValues != null) lines.Add(e.Description.AcceptableValues.Describe());
                    lines.Add($"{e.Key} = {Format(e.Boxed)}");
                    lines.Add("");
                }
            }
            System.IO.File.WriteAllLines(ConfigFilePath, lines);
        }

        static string Format(object v) => Convert.ToString(v, CultureInfo.InvariantCulture);
    }
}
