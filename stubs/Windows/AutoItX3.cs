// Stand-in for AutoItX3Lib (AutoItX's COM library), which sends keystrokes to the active window:
// here Send writes one line a key event to standard output, such as "key 1 down".
using System;

namespace AutoItX3Lib
{
    public interface AutoItX3
    {
        void Send(string keys, int mode);
    }

    public class AutoItX3Class : AutoItX3
    {
        // AutoIt's syntax: "{k}" is a tap (down, then up), "{k down}" and "{k up}" one event, a plain character a tap.
        public void Send(string keys, int mode)
        {
            int i = 0;
            while (i < keys.Length)
            {
                string key;
                string action = "";
                if (keys[i] == '{')
                {
                    int end = keys.IndexOf('}', i + 2);
                    string[] parts = keys.Substring(i + 1, end - i - 1).Split(' ');
                    key = parts[0];
                    if (parts.Length > 1)
                    {
                        action = parts[1].ToLowerInvariant();
                    }
                    i = end + 1;
                }
                else
                {
                    key = keys[i].ToString();
                    i++;
                }
                if (action != "up")
                {
                    Write(key, "down");
                }
                if (action != "down")
                {
                    Write(key, "up");
                }
            }
        }

        private static void Write(string key, string action)
        {
            Console.Out.WriteLine("key " + key + " " + action);
            Console.Out.Flush();
        }
    }
}
