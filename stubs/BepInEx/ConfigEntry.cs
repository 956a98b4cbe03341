// Stand-in for the loader's config entries: definition, description, typed value with range clamping and change events.
using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;

namespace BepInEx.Configuration
{
    public partial class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// No checks are made here. BepInEx throws on a null section or key, and on one that has
        /// characters its file format reserves.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other) =>
            other != null && string.Equals(Section, other.Section) && string.Equals(Key, other.Key);

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section ?? "").GetHashCode() * 31 + (Key ?? "").GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public partial class ConfigDescription
    {
        public static ConfigDescription Empty { get; } = new ConfigDescription("");

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public partial class SettingChangedEventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }

        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }
    }

    public abstract partial class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>
        /// This stub accepts any setting type and any acceptable-value type. BepInEx throws
        /// ArgumentException when the type has no registered converter, or when the acceptable
        /// values are for another type.
        /// </summary>
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }

        // Kept out of line so a Harmony patch on it always takes effect.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetSerializedValue()
        {
            return ConfigValues.ToText(BoxedValue, SettingType);
        }

        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = ConfigValues.FromText(value, SettingType);
            }
            catch (Exception e)
            {
                // This stub prints the warning to the console. BepInEx sends it through its own
                // log.
                Console.WriteLine("[Warning: BepInEx] Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + value);
            }
        }

        protected T ClampValue<T>(T value)
        {
            return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }

        protected void OnSettingChanged(object sender)
        {
            ConfigFile?.OnSettingChanged(sender, this);
        }

        internal void WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + ConfigValues.ToText(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public partial class ConfigEntry<T>
    {
        private T _typedValue;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _typedValue = ClampValue(defaultValue);
        }

        public T Value
        {
            get => _typedValue;
            // Kept out of line so a Harmony patch on it always takes effect.
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                value = ClampValue(value);
                if (Equals(_typedValue, value))
                    return;
                _typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    /// Text form of the supported setting types, invariant culture both ways.
    internal static class ConfigValues
    {
        public static string ToText(object value, Type type)
        {
            if (value == null)
                return "";
            if (type == typeof(string))
                return ((string)value).Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
            if (type == typeof(bool))
                return (bool)value ? "true" : "false";
            if (type.IsEnum)
                return value.ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object FromText(string text, Type type)
        {
            text = text ?? "";
            if (type == typeof(string))
                return Unescape(text);
            if (type == typeof(bool))
                return bool.Parse(text.Trim());
            if (type.IsEnum)
                return Enum.Parse(type, text.Trim(), true);
            return Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
        }

        private static string Unescape(string text)
        {
            var sb = new System.Text.StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    char n = text[++i];
                    sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n);
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
