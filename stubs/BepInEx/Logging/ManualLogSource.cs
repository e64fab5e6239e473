// Stand-in for BepInEx (the mod loader): a named log that prints to the console. Plain code so the plugin can run without the loader.
namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Write("Info", data);
        }

        public void LogWarning(object data)
        {
            Write("Warning", data);
        }

        public void LogError(object data)
        {
            Write("Error", data);
        }

        // Network threads may log while the main thread does, so each line is written whole under a lock on
        // the writer itself. The writer is read each time because a test may have swapped Console.Out.
        private void Write(string level, object data)
        {
            var output = System.Console.Out;
            lock (output)
            {
                output.WriteLine("[" + level.PadRight(7) + ":" + _sourceName + "] " + data);
            }
        }
    }
}
