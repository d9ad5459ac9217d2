// Stand-in for the plugin loader (BepInEx 6, IL2CPP flavour): the plugin attribute, the paths,
// the .cfg settings file, the log source and the plugin base class that adds components to the
// frame driver (GameStandIns.Host).
using System.ComponentModel;
using System.Globalization;
using Il2CppInterop.Runtime.InteropTypes;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }
    }

    public static class Paths
    {
        /// <summary>The loader's config folder; the host points it at a folder of its own.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public object Source { get; }
        public LogEventArgs(object data, LogLevel level, object source) { Data = data; Level = level; Source = source; }
        public override string ToString() => $"[{Level,-7}:{((ManualLogSource)Source).SourceName,10}] {Data}";
    }

    public class ManualLogSource
    {
        private static readonly object Console_ = new();

        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        /// <summary>
        /// Unlike BepInEx, where a log source only raises LogEvent and listeners such as the
        /// console one do the writing, this stub also writes every message to the console itself,
        /// under a lock shared by all sources.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            lock (Console_) Console.WriteLine(args.ToString());
            LogEvent?.Invoke(this, args);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, string description)
        {
            ConfigFile = file; Section = section; Key = key; DefaultValue = defaultValue; Description = description;
        }

        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture)?.ToLowerInvariantIfBool(BoxedValue);
    }

    internal static class TextExtensions
    {
        public static string ToLowerInvariantIfBool(this string s, object value) => value is bool ? s.ToLowerInvariant() : s;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, defaultValue, description) { value = defaultValue; }

        public T Value
        {
            get => value;
            // Each set saves the whole file at once; BepInEx also raises SettingChanged here, and
            // this stub has no such event.
            set { this.value = value; ConfigFile.Save(); }
        }

        public override object BoxedValue { get => value; set => this.value = (T)value; }

        internal void SetSerialized(string text)
        {
            try
            {
                var conversor = TypeDescriptor.GetConverter(typeof(T));
                value = (T)conversor.ConvertFromInvariantString(text);
            }
            catch (Exception)
            {
                value = (T)DefaultValue;
            }
        }
    }

    /// <summary>A BepInEx-style .cfg file: [Section] headers, "## description" and "Key = value" lines.</summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new();
        private readonly Dictionary<(string, string), string> orphans = new();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Reload();
            if (saveOnInit) Save();
        }

        public void Reload()
        {
            orphans.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1].Trim(); continue; }
                var eq = line.IndexOf('=');
                if (eq > 0) orphans[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
        }

        /// <summary>
        /// Each call makes a new entry, even for a section and key already bound, and both entries
        /// are kept and written; BepInEx hands back the existing entry instead.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (orphans.TryGetValue((section, key), out var text))
            {
                entry.SetSerialized(text);
                orphans.Remove((section, key));
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var w = new System.Text.StringBuilder();
            var all = entries.Select(e => (e.Section, e.Key, (string)e.Description, e.GetSerializedValue(), Convert.ToString(e.DefaultValue, CultureInfo.InvariantCulture)?.ToLowerInvariantIfBool(e.DefaultValue), e.BoxedValue?.GetType().Name))
                .Concat(orphans.Select(o => (o.Key.Item1, o.Key.Item2, (string)null, o.Value, (string)null, (string)null)));
            foreach (var group in all.GroupBy(e => e.Item1))
            {
                w.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var (_, key, description, value, defaultValue, type) in group)
                {
                    if (description != null) w.Append("## ").Append(description).Append('\n');
                    if (type != null) w.Append("# Setting type: ").Append(type).Append('\n');
                    if (defaultValue != null) w.Append("# Default value: ").Append(defaultValue).Append('\n');
                    w.Append(key).Append(" = ").Append(value).Append("\n\n");
                }
            }
            File.WriteAllText(ConfigFilePath, w.ToString());
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    using System.Reflection;
    using BepInEx.Configuration;
    using BepInEx.Logging;

    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().Name) + ".cfg"), false);
        }

        public abstract void Load();

        /// <summary>Creates the component and hands it to the frame driver, which calls its Update every frame.</summary>
        public T AddComponent<T>() where T : Il2CppObjectBase
        {
            // The component is built through its pointer constructor with a zero pointer and
            // handed to the host, not attached to a game object as BepInEx does through IL2CPP
            // class injection.
            var component = (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
            GameStandIns.Host.AddComponent(component);
            return component;
        }
    }
}
