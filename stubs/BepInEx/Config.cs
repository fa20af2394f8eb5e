// Stand-in for BepInEx's config files: entries are bound with a default, read from the file when
// it holds them, clamped through their acceptable range, and the whole file is saved on each bind
// and each change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// The bounds are not checked here. BepInEx throws an ArgumentException when the minimum is
        /// not below the maximum.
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

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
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

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal abstract string Serialized { get; }
        internal abstract string DefaultText { get; }
        internal abstract Type SettingType { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private readonly T defaultValue;
        private T value;

        internal ConfigEntry(ConfigFile file, T defaultValue, T value)
        {
            this.file = file;
            this.defaultValue = defaultValue;
            this.value = value;
        }

        public event EventHandler SettingChanged;

        /// <summary>A set is clamped; a change saves the file and raises SettingChanged.</summary>
        public T Value
        {
            get => value;
            set
            {
                var clamped = Description.AcceptableValues is null ? value : (T)Description.AcceptableValues.Clamp(value);
                if (Equals(clamped, this.value)) return;
                this.value = clamped;
                file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal void Clamp()
        {
            if (Description.AcceptableValues is not null) value = (T)Description.AcceptableValues.Clamp(value);
        }

        internal override string Serialized => ConfigFile.Write(value);
        internal override string DefaultText => ConfigFile.Write(defaultValue);
        internal override Type SettingType => typeof(T);
    }

    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> stored = new();
        private readonly List<ConfigEntryBase> entries = new();

        /// <summary>Reads the file's [Section] and Key = value lines, if the file is there.</summary>
        public ConfigFile(string path, bool saveOnInit)
        {
            this.path = path;
            // saveOnInit is ignored, so a file that is not there is first written by the first
            // Bind. BepInEx saves a new file at once when saveOnInit is true.
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith('#') || line.Length == 0) continue;
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                else if (line.IndexOf('=') is var split and > 0)
                    stored[(section, line[..split].Trim())] = line[(split + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var existing = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            // A key already bound with another type gets a second entry here, and both are saved.
            // BepInEx throws instead.
            if (existing is ConfigEntry<T> bound) return bound;
            var value = defaultValue;
            if (stored.TryGetValue((section, key), out var text))
            {
                try
                {
                    value = Read<T>(text);
                }
                catch (Exception error) when (error is FormatException or ArgumentException or OverflowException)
                {
                    Console.WriteLine($"[Warning:   BepInEx] {section}.{key} value '{text}' is not a {typeof(T).Name}; using the default.");
                }
            }
            var entry = new ConfigEntry<T>(this, defaultValue, value) { Section = section, Key = key, Description = description };
            entry.Clamp();
            entries.Add(entry);
            Save();
            return entry;
        }

        private static T Read<T>(string text) =>
            typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true)
            : typeof(T) == typeof(bool) ? (T)(object)bool.Parse(text)
            : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);

        internal static string Write<T>(T value) =>
            value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>Writes every bound entry with its description, type and default, by section.</summary>
        internal void Save()
        {
            // Only bound entries are written, so a key that the file held but nothing has bound
            // yet drops out of the file on the first save, though later binds still read it from
            // memory. BepInEx keeps such orphaned entries and writes them back.
            var text = new StringBuilder();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                text.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (var entry in group)
                {
                    text.Append("## ").AppendLine(entry.Description.Description);
                    text.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
                    text.Append("# Default value: ").AppendLine(entry.DefaultText);
                    if (entry.SettingType.IsEnum)
                        text.Append("# Acceptable values: ").AppendLine(string.Join(", ", Enum.GetNames(entry.SettingType)));
                    if (entry.Description.AcceptableValues is not null)
                        text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    text.Append(entry.Key).Append(" = ").AppendLine(entry.Serialized).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }
}
