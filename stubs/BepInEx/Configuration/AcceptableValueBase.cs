// Stand-in for BepInEx (the mod loader): the limits a setting's value must keep to. Plain code so the plugin can run without the loader.
namespace BepInEx.Configuration
{
    // A setting's value goes through Clamp; if the result still isn't valid, the value is refused.
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);

        public abstract bool IsValid(object value);
    }
}
