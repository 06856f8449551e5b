using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Nini.Config;
using shifter.Joystick;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Joystick.Tests
{
    // One start of the joystick shifter as its Main starts it, in a temp working folder with the shipped
    // settings.xml (with the given section, key, value triples set) and, or not, a joystick.txt (and a joystick2.txt
    // for a second stick). Key lines are caught from Console.Out;
    // message boxes are answered Yes or OK and their captions kept.
    public sealed class Run : IDisposable
    {
        public const string Neutral = "32768 32768";

        public readonly string Folder = Path.Combine(Path.GetTempPath(), "joystick-test-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Boxes = new List<string>();
        public readonly MainClass Form;
        private readonly StringWriter keys = new StringWriter();
        private readonly TextWriter oldOut = Console.Out;
        private readonly string oldFolder = Environment.CurrentDirectory;
        private readonly System.Windows.Forms.Timer answerer = new System.Windows.Forms.Timer { Interval = 50 };

        public Run(string joystick = Neutral, params string[] settings)
            : this(new[] { joystick, null }, settings)
        {
        }

        public Run(string[] sticks, string[] settings)
        {
            Directory.CreateDirectory(this.Folder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.xml"), this.In("settings.xml"));
            XmlConfigSource source = new XmlConfigSource(this.In("settings.xml"));
            for (int i = 0; i < settings.Length; i += 3)
            {
                source.Configs[settings[i]].Set(settings[i + 1], settings[i + 2]);
            }
            source.Save();
            if (sticks[0] != null)
            {
                this.Stick(sticks[0]);
            }
            if (sticks[1] != null)
            {
                File.WriteAllText(this.In("joystick2.txt"), sticks[1]);
            }
            Environment.CurrentDirectory = this.Folder;
            Console.SetOut(this.keys);
            this.answerer.Tick += this.Answer;
            this.answerer.Start();
            this.Form = new MainClass();
            this.Form.Show();
        }

        public string In(string name)
        {
            return Path.Combine(this.Folder, name);
        }

        public T Find<T>(string name) where T : Control
        {
            return (T)this.Form.Controls.Find(name, true)[0];
        }

        public string Setting(string section, string key)
        {
            return new XmlConfigSource(this.In("settings.xml")).Configs[section].GetString(key);
        }

        public void Stick(string text)
        {
            File.WriteAllText(this.In("joystick.txt"), text);
        }

        // The key lines sent since the last call.
        public string[] Keys()
        {
            string[] lines = this.keys.ToString().Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            this.keys.GetStringBuilder().Clear();
            return lines;
        }

        // One tick of the polling timer, through its private handler.
        public void Tick()
        {
            typeof(MainClass).GetMethod("timer1_Tick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(this.Form, new object[] { this, EventArgs.Empty });
        }

        // Runs the message loop (timers, downloads, message boxes) until done() or the time is up.
        public bool Pump(Func<bool> done, int milliseconds = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds)
            {
                if (done())
                {
                    return true;
                }
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return false;
        }

        public void Dispose()
        {
            this.answerer.Stop();
            this.Form.Dispose();
            Console.SetOut(this.oldOut);
            Environment.CurrentDirectory = this.oldFolder;
            Directory.Delete(this.Folder, true);
        }

        private void Answer(object sender, EventArgs e)
        {
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => !(f is MainClass)).ToArray())
            {
                Button button = box.Controls.OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == "Yes" || b.Text == "OK");
                if (button != null)
                {
                    this.Boxes.Add(box.Text);
                    button.PerformClick();
                }
            }
        }
    }
}
