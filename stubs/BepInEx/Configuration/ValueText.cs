// Stand-in for BepInEx (the mod loader): how setting values are turned into the settings file's text and back. Plain code so the plugin can run without the loader.
using System;
using System.Globalization;
using System.Linq;

namespace BepInEx.Configuration
{
    // The file must read the same on every machine, so numbers always use the invariant culture.
    internal static class ValueText
    {
        internal static string Write(object value)
        {
            switch (value)
            {
                case null:
                    return "";
                case string s:
                    return s;
                case bool b:
                    return b ? "true" : "false";
                case int i:
                    return i.ToString(CultureInfo.InvariantCulture);
                case float f:
                    // "R" gives the shortest text that reads back as the same float, so 0.6 stays 0.6.
                    return f.ToString("R", CultureInfo.InvariantCulture);
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        internal static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            if (text == null)
            {
                return false;
            }
            if (type == typeof(string))
            {
                value = text;
                return true;
            }
            string t = text.Trim();
            if (type == typeof(bool))
            {
                // bool.TryParse already ignores case, so "True", "true" and "TRUE" all work.
                if (bool.TryParse(t, out bool b))
                {
                    value = b;
                    return true;
                }
                return false;
            }
            if (type == typeof(int))
            {
                if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
                {
                    value = i;
                    return true;
                }
                return false;
            }
            if (type == typeof(float))
            {
                if (float.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
                {
                    value = f;
                    return true;
                }
                return false;
            }
            if (type.IsEnum)
            {
                // Only names count: Enum.TryParse would also take numbers that match no member.
                string name = Enum.GetNames(type).FirstOrDefault(n => string.Equals(n, t, StringComparison.OrdinalIgnoreCase));
                if (name != null)
                {
                    value = Enum.Parse(type, name);
                    return true;
                }
                return false;
            }
            return false;
        }
    }
}
