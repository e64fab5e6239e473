// Stand-in for BepInEx (the mod loader): one bound setting of a known type. Plain code so the plugin can run without the loader.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), description)
        {
            // The default goes through the limits as well, so a default outside a range starts clamped.
            _value = defaultValue;
            Store(defaultValue);
        }

        // Raised after this setting's value changed, with the entry as sender.
        public event EventHandler SettingChanged;

        public T Value
        {
            get
            {
                return _value;
            }
            set
            {
                if (!Store(value))
                {
                    return;
                }
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get
            {
                return Value;
            }
            set
            {
                Value = (T)value;
            }
        }

        internal override void SetQuietly(object value)
        {
            Store((T)value);
        }

        // Passes the value through the limits (a range clamps it, a list refuses it) and keeps it.
        // Returns whether the kept value actually changed, since only a real change is announced.
        private bool Store(T value)
        {
            var limits = Description.AcceptableValues;
            if (limits != null)
            {
                object limited = limits.Clamp(value);
                if (!limits.IsValid(limited))
                {
                    return false;
                }
                value = (T)limited;
            }
            if (EqualityComparer<T>.Default.Equals(value, _value))
            {
                return false;
            }
            _value = value;
            return true;
        }
    }
}
