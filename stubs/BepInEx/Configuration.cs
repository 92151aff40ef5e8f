// Stand-in for BepInEx's configuration (BepInEx.Configuration): a config file of [Section]
// headers, "Key = Value" lines and # comments, read when it opens and written on every change;
// entries keep their values within their acceptable values and raise SettingChanged.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { }

        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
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

    public sealed class SettingChangedEventArgs : EventArgs { }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description, object defaultValue)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description ?? new ConfigDescription("");
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; }

        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        internal abstract void SetSerializedValue(string value);

        protected object ClampValue(object value)
        {
            var acceptable = Description.AcceptableValues;
            return acceptable == null || acceptable.IsValid(value) ? value : acceptable.Clamp(value);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description, defaultValue) => _value = (T)ClampValue(defaultValue);

        public T Value
        {
            get => _value;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; }

        // A value that does not parse leaves the entry as it was.
        internal override void SetSerializedValue(string value)
        {
            try { _value = (T)ClampValue(Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture)); }
            catch (FormatException) { }
        }
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> values = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        // Binding a key again gives the entry already bound to it.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // If the key is already bound with another value type, this stub does not match it and
            // adds a second entry for the same section and key, unlike BepInEx, which returns the
            // stored entry cast to ConfigEntry<T> and so throws.
            if (entries.Find(e => e.Section == section && e.Key == key) is ConfigEntry<T> bound) return bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (values.TryGetValue((section, key), out string text)) entry.SetSerializedValue(text);
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// This stub only refills the table of read values, so entries that are already bound keep
        /// their values, unlike BepInEx, whose Reload also applies the read values to bound entries
        /// and raises ConfigReloaded.
        /// </summary>
        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') is var split && split > 0)
                    values[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using var writer = new StreamWriter(ConfigFilePath);
            foreach (var section in entries.GroupBy(e => e.Section))
            {
                writer.WriteLine("[" + section.Key + "]");
                foreach (var entry in section)
                {
                    writer.WriteLine();
                    writer.WriteLine("## " + entry.Description.Description);
                    writer.WriteLine("# Default value: " + Convert.ToString(entry.DefaultValue, CultureInfo.InvariantCulture));
                    if (entry.Description.AcceptableValues != null) writer.WriteLine(entry.Description.AcceptableValues.ToDescriptionString());
                    writer.WriteLine(entry.Key + " = " + entry.GetSerializedValue());
                }
                writer.WriteLine();
            }
        }

        internal void OnSettingChanged()
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs());
            // This stub always saves after a change, unlike BepInEx, which saves here only while
            // SaveOnConfigSet is true.
            Save();
        }
    }
}
