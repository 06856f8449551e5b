// Stand-in for BepInEx 5's logging: a log source writing to the console and BepInEx/LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data)
        {
            string line = "[" + level.PadRight(7) + ":" + SourceName.PadLeft(9) + "] " + data;
            Console.WriteLine(line);
            Directory.CreateDirectory(Paths.BepInExRootPath);
            // Shared so that two peers run from one folder can both append.
            using (var fs = new FileStream(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            using (var w = new StreamWriter(fs))
            {
                w.WriteLine(line);
            }
        }
    }
}
