// Stand-in for the BepInEx plug-in loader: the plug-in base class and attribute, log sources that
// write to the console, and a config file that really reads and writes "[Section]" / "Key = Value".
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        public static string ConfigPath = Path.Combine(Path.GetTempPath(), "BepInEx", "config");
    }

    public class ConfigEntry<T>
    {
        readonly ConfigFile _file;
        T _value;
        internal ConfigEntry(ConfigFile file, string section, string key, T value, string description)
        { _file = file; Section = section; Key = key; _value = value; Description = description; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public T Value
        {
            get => _value;
            // Unlike BepInEx, this setter always saves the whole file and raises no SettingChanged
            // event. BepInEx saves only while the file's SaveOnConfigSet is on.
            set { _value = value; _file.Save(); }
        }
        internal string Text => Convert.ToString(_value, CultureInfo.InvariantCulture);
    }

    public class ConfigFile
    {
        readonly Dictionary<(string, string), string> _read = new();
        readonly List<(string section, string key, string description, Func<string> text)> _entries = new();

        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            if (File.Exists(path))
            {
                string section = "";
                foreach (var raw in File.ReadAllLines(path))
                {
                    var line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                    else if (!line.StartsWith("#") && line.IndexOf('=') is var at and > 0)
                        _read[(section, line[..at].Trim())] = line[(at + 1)..].Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var value = defaultValue;
            if (_read.TryGetValue((section, key), out var text))
            {
                try { value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text); }
                catch (Exception) { value = defaultValue; }
            }
            var entry = new ConfigEntry<T>(this, section, key, value, description);
            // Binding the same section and key twice adds a second entry here, which Save writes
            // twice. BepInEx instead returns the entry already bound.
            _entries.Add((section, key, description, () => entry.Text));
            Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.section))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var e in group) sb.Append("## ").Append(e.description).Append('\n').Append(e.key).Append(" = ").Append(e.text()).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string name) { SourceName = name; }
        public string SourceName { get; }
        public static event Action<string, string> Written;
        void Log(string level, object data)
        {
            var text = data?.ToString();
            // Log lines go straight to the console here, not through BepInEx's log listeners.
            Console.WriteLine($"[{level,-7}:{SourceName}] {text}");
            Written?.Invoke(level, text);
        }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogInfo(Core.Logging.Interpolation.BepInExLogInterpolatedStringHandler data) => Log("Info", data.ToString());
        public void LogWarning(Core.Logging.Interpolation.BepInExLogInterpolatedStringHandler data) => Log("Warning", data.ToString());
        public void LogError(Core.Logging.Interpolation.BepInExLogInterpolatedStringHandler data) => Log("Error", data.ToString());
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string name) => new(name);
    }
}

namespace BepInEx.Core.Logging.Interpolation
{
    [System.Runtime.CompilerServices.InterpolatedStringHandler]
    public class BepInExLogInterpolatedStringHandler
    {
        readonly StringBuilder _sb;
        public BepInExLogInterpolatedStringHandler(int literalLength, int formattedCount) { _sb = new StringBuilder(literalLength); }
        public void AppendLiteral(string s) => _sb.Append(s);
        public void AppendFormatted<T>(T value) => _sb.Append(value);
        public void AppendFormatted<T>(T value, string format)
            => _sb.Append(value is IFormattable f ? f.ToString(format, CultureInfo.InvariantCulture) : value?.ToString());
        public override string ToString() => _sb.ToString();
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var about = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Log = Logging.Logger.CreateLogSource(about?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (about?.GUID ?? GetType().Name) + ".cfg"), false);
        }
        public Logging.ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        public abstract void Load();
    }
}
