// Stand-in for the loader's logging: a named source that writes each line to the console.
using System;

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
            Log("Info", data);
        }

        public void LogWarning(object data)
        {
            Log("Warning", data);
        }

        private void Log(string level, object data)
        {
            Console.WriteLine("[" + level + ": " + _sourceName + "] " + data);
        }
    }
}
