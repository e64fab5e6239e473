// Stand-in for BepInEx (the mod loader): the limits a setting's value must keep to. Plain code so the plugin can run without the loader.
using System;

namespace BepInEx.Configuration
{
    // A setting's value goes through Clamp; if the result still isn't valid, the value is refused.
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        // The setting type these limits are for.
        public Type ValueType { get; }

        public abstract object Clamp(object value);

        public abstract bool IsValid(object value);

        // The comment line Save writes under a setting to show its limits; null writes none.
        internal virtual string DescribeForFile()
        {
            return null;
        }
    }
}
