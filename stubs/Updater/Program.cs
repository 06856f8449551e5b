// Stand-in for update.exe, the joystick shifter's updater: ends the joystick shifter that runs from its folder,
// copies what the update unpacked into update/ (in the working folder) over the program's folder, keeps the
// user's settings from settings.old but the update's version, then starts the joystick shifter again.
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;

namespace Updater
{
    internal static class Program
    {
        private static void Main()
        {
            string program = AppDomain.CurrentDomain.BaseDirectory;
            string update = Path.GetFullPath("update");
            string joystick = Path.Combine(program, "Joystick.exe");
            Process running = Running(joystick);
            if (running != null)
            {
                running.CloseMainWindow();
                if (!running.WaitForExit(5000))
                {
                    running.Kill();
                    running.WaitForExit();
                }
            }
            foreach (string file in Directory.GetFiles(update, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(program, file.Substring(update.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Delete(target);
                File.Copy(file, target);
            }
            if (File.Exists(Path.Combine(update, "settings.xml")) && File.Exists("settings.old"))
            {
                // The user's keys, positions, advanced settings and joystick stay; the version is the update's.
                string settings = Path.Combine(program, "settings.xml");
                XmlDocument kept = new XmlDocument();
                kept.Load("settings.old");
                XmlDocument brought = new XmlDocument();
                brought.Load(settings);
                XmlNode version = kept.ImportNode(brought.SelectSingleNode("/Nini/Section[@Name='Version']"), true);
                kept.DocumentElement.ReplaceChild(version, kept.SelectSingleNode("/Nini/Section[@Name='Version']"));
                kept.Save(settings);
            }
            if (Type.GetType("Mono.Runtime") != null)
            {
                Process.Start("mono", "\"" + joystick + "\"");
            }
            else
            {
                Process.Start(joystick);
            }
        }

        private static Process Running(string joystick)
        {
            if (File.Exists("/proc/self/stat"))
            {
                // Under Mono the program runs as mono-sgen: the joystick shifter is the updater's parent.
                string stat = File.ReadAllText("/proc/self/stat");
                int parent = int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
                string command = File.ReadAllText("/proc/" + parent + "/cmdline");
                return command.Contains("Joystick.exe") ? Process.GetProcessById(parent) : null;
            }
            foreach (Process process in Process.GetProcessesByName("Joystick"))
            {
                if (string.Equals(process.MainModule.FileName, joystick, StringComparison.OrdinalIgnoreCase))
                {
                    return process;
                }
            }
            return null;
        }
    }
}
