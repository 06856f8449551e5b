// Stand-in for update.exe, the joystick shifter's updater: copies what the update unpacked into update/
// (in the working folder) over the program's folder, then starts the joystick shifter again.
using System;
using System.Diagnostics;
using System.IO;

namespace Updater
{
    internal static class Program
    {
        private static void Main()
        {
            string program = AppDomain.CurrentDomain.BaseDirectory;
            string update = Path.GetFullPath("update");
            foreach (string file in Directory.GetFiles(update, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(program, file.Substring(update.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // A new file rather than a rewrite of one that may still be running.
                File.Delete(target);
                File.Copy(file, target);
            }
            string joystick = Path.Combine(program, "Joystick.exe");
            if (Type.GetType("Mono.Runtime") != null)
            {
                Process.Start("mono", "\"" + joystick + "\"");
            }
            else
            {
                Process.Start(joystick);
            }
        }
    }
}
