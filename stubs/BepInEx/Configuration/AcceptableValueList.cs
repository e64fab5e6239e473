// Stand-in for BepInEx (the mod loader): the fixed choices a setting's value must be one of. Plain code so the plugin can run without the loader.
using System;
using System.Linq;

namespace BepInEx.Configuration
{
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues)
        {
            AcceptableValues = acceptableValues;
        }

        public T[] AcceptableValues { get; }

        // There is no "nearest" choice in a list, so the value comes back unchanged; IsValid then refuses it
        // if it isn't one of the choices, and the setting keeps the value it had.
        public override object Clamp(object value)
        {
            return value;
        }

        public override bool IsValid(object value)
        {
            return value is T v && AcceptableValues.Any(a => a.Equals(v));
        }
    }
}
