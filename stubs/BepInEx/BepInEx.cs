// Plain stand-in for the BepInEx mod loader (not rebuilt): plugin base, attributes, logging, the chainloader's
// plugin list and a config file that really saves to and reloads from its .cfg file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    /// Where plug-in config files live; the host sets it before creating plug-ins.
    public static class Paths { public static string ConfigPath = "."; }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; set; }
        public BepInPlugin Metadata { get; set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Info is the plugin's BepInPlugin attribute in this stub, while in BepInEx it is a
        /// PluginInfo that holds that attribute as Metadata.
        /// </summary>
        public BepInPlugin Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            Info = GetType().GetCustomAttribute<BepInPlugin>();
            // A subclass without a BepInPlugin attribute fails here with a null reference on Info,
            // whereas BepInEx throws an InvalidOperationException naming the missing attribute.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), false);
            // The source is built directly and not registered anywhere, unlike BepInEx, whose base
            // class gets it from Logger.CreateLogSource, which registers it.
            Logger = new ManualLogSource(Info.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Only five levels exist here; BepInEx also defines None, Fatal and All.
    /// </summary>
    public enum LogLevel { Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }
    public class ManualLogSource
    {
        /// Every line logged by any source, for hosts and tests to watch.
        public static event Action<LogLevel, string, string> Logged;
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        public void Log(LogLevel level, object data)
        {
            // The stub prints to the console itself and raises the static Logged event, while a
            // BepInEx source only raises its own LogEvent and leaves the writing to registered
            // listeners.
            Console.WriteLine("[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data);
            Logged?.Invoke(level, SourceName, data?.ToString());
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }
    public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        /// <summary>
        /// A null or empty list is not checked here, unlike BepInEx, which throws; with an empty
        /// list Clamp fails on AcceptableValues[0].
        /// </summary>
        public AcceptableValueList(params T[] values) { AcceptableValues = values; }
        public override object Clamp(object value) => value is T t && AcceptableValues.Contains(t) ? t : AcceptableValues[0];
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }
    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// BepInEx throws when min is greater than max, but this stub takes any pair.
        /// </summary>
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => "# Acceptable value range: From " + MinValue + " to " + MaxValue;
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// The tags are dropped here, while BepInEx keeps them in a Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription desc)
        { ConfigFile = file; Definition = def; SettingType = type; DefaultValue = defaultValue; Description = desc; }
        public string GetSerializedValue() => TomlText.Write(BoxedValue);
        public void SetSerializedValue(string text)
        {
            // A text that fails to parse leaves the value unchanged and logs nothing, whereas
            // BepInEx logs a warning that names the setting.
            try { BoxedValue = TomlText.Read(text, SettingType); } catch (Exception) { }
        }
        protected object ClampValue(object v) => Description?.AcceptableValues != null ? Description.AcceptableValues.Clamp(v) : v;
        protected void OnChanged() { ConfigFile.OnSettingChanged(this); }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription desc)
            : base(file, def, typeof(T), defaultValue, desc) { _value = (T)ClampValue(defaultValue); }
        public T Value
        {
            get => _value;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnChanged();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// A .cfg file: "[Section]" headers and "Key = value" lines; comments start with '#'.
    public class ConfigFile
    {
        private readonly Dictionary<string, ConfigEntryBase> _entries = new Dictionary<string, ConfigEntryBase>();
        private readonly Dictionary<string, string> _orphans = new Dictionary<string, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler ConfigReloaded;

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(path);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }
        private static string Id(string section, string key) => section + "\u0001" + key;
        public IEnumerable<ConfigDefinition> Keys => _entries.Values.Select(e => e.Definition);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            string id = Id(section, key);
            if (_entries.TryGetValue(id, out var old)) return (ConfigEntry<T>)old;
            var e = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            _entries[id] = e;
            if (_orphans.TryGetValue(id, out string text)) { _orphans.Remove(id); e.SetSerializedValue(text); }
            if (SaveOnConfigSet) Save();
            return e;
        }
        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = _entries.TryGetValue(Id(section, key), out var e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }
        internal void OnSettingChanged(ConfigEntryBase e) { if (SaveOnConfigSet) Save(); }

        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string id = Id(section, line.Substring(0, eq).Trim()), value = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(id, out var e)) e.SetSerializedValue(value);
                else _orphans[id] = value;
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            var w = new StringWriter();
            var bySection = _entries.Values.Select(e => (e.Definition.Section, e.Definition.Key, Desc: e, Text: (string)null))
                .Concat(_orphans.Select(o => (Section: o.Key.Split('\u0001')[0], Key: o.Key.Split('\u0001')[1], Desc: (ConfigEntryBase)null, Text: o.Value)))
                .GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal);
            foreach (var g in bySection)
            {
                w.WriteLine("[" + g.Key + "]");
                w.WriteLine();
                foreach (var e in g.OrderBy(e => e.Key, StringComparer.Ordinal))
                {
                    if (e.Desc != null)
                    {
                        if (!string.IsNullOrEmpty(e.Desc.Description?.Description))
                            foreach (var l in e.Desc.Description.Description.Split('\n')) w.WriteLine("## " + l.TrimEnd('\r'));
                        w.WriteLine("# Setting type: " + e.Desc.SettingType.Name);
                        w.WriteLine("# Default value: " + TomlText.Write(e.Desc.DefaultValue));
                        if (e.Desc.Description?.AcceptableValues != null) w.WriteLine(e.Desc.Description.AcceptableValues.ToDescriptionString());
                    }
                    w.WriteLine(e.Key + " = " + (e.Desc != null ? e.Desc.GetSerializedValue() : e.Text));
                    w.WriteLine();
                }
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, w.ToString());
        }
    }

    internal static class TomlText
    {
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        internal static string Write(object v)
        {
            if (v == null) return "";
            if (v is bool b) return b ? "true" : "false";
            if (v is IFormattable f) return f.ToString(null, Inv);
            // Only newlines are escaped here and unescaped on read, while BepInEx also escapes
            // backslashes and other control characters such as tabs.
            return v.ToString().Replace("\n", "\\n");
        }
        internal static object Read(string s, Type t)
        {
            if (t == typeof(string)) return s.Replace("\\n", "\n");
            if (t == typeof(bool)) return bool.Parse(s);
            if (t.IsEnum) return Enum.Parse(t, s, true);
            // Convert.ChangeType handles only IConvertible types, so Unity vectors, quaternions
            // and colors, which BepInEx converts, throw here, and SetSerializedValue then drops
            // them.
            return Convert.ChangeType(s, t, Inv);
        }
    }
}
