/* Stand-in for BepInEx's ConfigEntryBase, ConfigEntry<T> and TomlTypeConverter: one setting, its
 * value kept inside its acceptable values, and its text form in the .cfg file (not BepInEx's code;
 * written from the mod's calls). */
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>A bound setting, seen without its type: what the file needs to write and read it.</summary>
    public abstract partial class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            if (configDescription.AcceptableValues != null && configDescription.AcceptableValues.ValueType != settingType)
                throw new ArgumentException($"{definition}: the acceptable values are for {configDescription.AcceptableValues.ValueType.Name}, not {settingType.Name}.");
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        /// <summary>The value, boxed.</summary>
        public abstract object BoxedValue { get; set; }

        /// <summary>The value as the file writes it.</summary>
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Takes a value from the file; one that doesn't parse is reported and ignored,
        /// as the loader does, so a bad edit leaves the current value.</summary>
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e)
            {
                System.Console.Out.WriteLine($"[Warning] Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        /// <summary>Brings a value inside the acceptable values, when there are any.</summary>
        protected T ClampValue<T>(T value)
            => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        /// <summary>Lets the file save the new value.</summary>
        protected void OnSettingChanged() => ConfigFile.OnSettingChanged(this);

        /// <summary>Writes the comment lines above the setting in the file.</summary>
        internal void WriteDescription(StringBuilder text)
        {
            if (Description.Description.Length > 0)
                text.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
            text.AppendLine("# Setting type: " + SettingType.Name);
            text.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
                text.AppendLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
                text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    /// <summary>A bound setting of type T. Setting Value clamps it and, if it changed, saves the file.</summary>
    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            typedValue = ClampValue(defaultValue);
        }

        public T Value
        {
            get => typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(typedValue, value)) return;
                typedValue = value;
                OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    /// <summary>Turns setting values into the file's text and back: numbers in the invariant
    /// culture, bools in lower case, enums by name, strings with \ escapes, shortcuts as keys.</summary>
    internal static partial class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            switch (value)
            {
                case string text: return text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
                case bool flag: return flag ? "true" : "false";
                case KeyboardShortcut shortcut: return shortcut.Serialize();
                case IFormattable formattable: return formattable.ToString(null, CultureInfo.InvariantCulture);
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }

        private static string Unescape(string text)
        {
            var result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    c = text[++i];
                    c = c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c;
                }
                result.Append(c);
            }
            return result.ToString();
        }
    }
}
