// Stand-in for BepInEx (the mod loader): a from-to range a setting's value is clamped into. Plain code so the plugin can run without the loader.
using System;

namespace BepInEx.Configuration
{
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }

        public T MaxValue { get; }

        // A value below or above the range becomes the nearest end of it.
        public override object Clamp(object value)
        {
            var v = (T)value;
            if (MinValue.CompareTo(v) > 0)
            {
                return MinValue;
            }
            if (MaxValue.CompareTo(v) < 0)
            {
                return MaxValue;
            }
            return v;
        }

        public override bool IsValid(object value)
        {
            return value is T v && MinValue.CompareTo(v) <= 0 && MaxValue.CompareTo(v) >= 0;
        }
    }
}
