/*
 * End-to-end tests of the shifter window, each built on a Run that the tests use for the form, the
 * joystick files, the settings and a record of sent keys and message boxes. The tests drive
 * controls by name and then check three things: the settings written back, the keys sent and the
 * dialogs shown. Tick advances polling by hand. Pump lets the form's own timer run until a
 * condition holds or the given milliseconds pass, and it is used where timing is part of the test.
 * The update test adds a local HTTP proxy, so the downloads are answered on the loopback address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace Joystick.Tests
{
    // One test a job of the joystick shifter (DESIGN.md jobs 12-18).
    public class JobTests
    {
        /// <summary>
        /// With settings.xml overriding only gear3 = x, the other controls show their defaults:
        /// gear keys 1 and r, polling 100 and RadioButton2 checked, while x reaches ComboBox3.
        /// </summary>
        [Fact]
        public void StartReadsSettingsAndListsTheJoystick()
        {
            using (Run run = new Run(Run.Neutral, "keystrokes", "gear3", "x"))
            {
                Assert.Equal("1", run.Find<ComboBox>("ComboBox1").Text);
                Assert.Equal("x", run.Find<ComboBox>("ComboBox3").Text);
                Assert.Equal("r", run.Find<ComboBox>("ComboBox7").Text);
                Assert.False(run.Find<ComboBox>("ComboBox8").Enabled);
                Assert.Equal(100m, run.Find<NumericUpDown>("NumericUpDown1").Value);
                Assert.True(run.Find<RadioButton>("RadioButton2").Checked);
                ListView list = run.Find<ListView>("ListView1");
                Assert.Equal("Stand-in joystick", list.Items[0].SubItems[1].Text);
                Assert.Equal("Stand-in joystick", run.Find<ListBox>("ListBox1").SelectedItem.ToString());
                Assert.True(run.Form.Visible);
                Assert.Empty(run.Boxes);
            }
            // With no joystick file the notice is the only message box, and the form ends disposed
            // rather than left open.
            using (Run run = new Run(null))
            {
                Assert.Equal(new[] { "No joystick found" }, run.Boxes);
                Assert.True(run.Form.IsDisposed);
            }
            // The saved joystick is polled, also when it is not the last one listed (the first stick is in gear 1).
            using (Run run = new Run(new[] { "0 0", "32768 0" }, new string[0]))
            {
                run.Tick();
                run.Tick();
                Assert.Equal(new[] { "key 1 down", "key 1 down" }, run.Keys());
            }
            // The saved joystick is no longer attached: the one there is used.
            using (Run run = new Run(Run.Neutral, "Joysticks", "joystick", "1"))
            {
                Assert.Equal("Stand-in joystick", run.Find<ListBox>("ListBox1").SelectedItem.ToString());
                run.Stick("0 0");
                run.Tick();
                run.Tick();
                Assert.Contains("key 1 down", run.Keys());
            }
        }

        [Fact]
        public void PollingShowsTheStickAndSendsGearKeys()
        {
            // Polling at 20 ms lets the real timer run, so each check waits in Pump instead of
            // calling Tick; raw 0 is shown as -1000 on both axis labels.
            using (Run run = new Run(Run.Neutral, "Advanced", "polling", "20"))
            {
                Label x = run.Find<Label>("labelXAxis");
                Label y = run.Find<Label>("labelYAxis");
                run.Stick("0 0");
                Assert.True(run.Pump(() => x.Text == "-1000" && y.Text == "-1000"));
                Assert.True(run.Pump(() => run.Keys().Contains("key 1 down")));
                // Holding button 0 in neutral must release gear 1.
                run.Stick(Run.Neutral + "\n0");
                Assert.True(run.Pump(() => run.Find<Label>("labelButtons").Text == "00 "));
                Assert.Contains("key 1 up", run.Keys());
                run.Stick("65535 65535\n0");
                Assert.True(run.Pump(() => run.Keys().Contains("key r down")));
                run.Stick(Run.Neutral);
                Assert.True(run.Pump(() => run.Keys().Contains("key r up")));

                // One-tap, saved with Button1, takes effect at once: 300 ms in slot 3 gives one
                // press and one release, not a press every 20 ms.
                run.Find<TabControl>("TabControl1").SelectedIndex = 2;
                run.Find<RadioButton>("RadioButton1").Checked = true;
                run.Find<Button>("Button1").PerformClick();
                // Discards keys from before the switch, so only the one-tap pair is compared.
                run.Keys();
                run.Stick("32768 0");
                run.Pump(() => false, 300);
                Assert.Equal(new[] { "key 3 down", "key 3 up" }, run.Keys());
            }
        }

        [Fact]
        public void SaveWritesTheGearKeys()
        {
            using (Run run = new Run())
            {
                run.Find<TabControl>("TabControl1").SelectedIndex = 1;
                run.Find<ComboBox>("ComboBox1").Text = "q";
                run.Find<ComboBox>("ComboBox7").Text = "z";
                run.Find<Button>("save").PerformClick();
                Assert.Equal("q", run.Setting("keystrokes", "gear1"));
                Assert.Equal("z", run.Setting("keystrokes", "gearr"));
                // Gear 2 was not touched yet is still written with its default, and the very next
                // tick already sends q instead of 1.
                Assert.Equal("2", run.Setting("keystrokes", "gear2"));
                run.Stick("0 0");
                run.Tick();
                Assert.Equal(new[] { "key q down" }, run.Keys());
            }
        }

        [Fact]
        public void SaveWritesPollingOneTapAndAutoUpdate()
        {
            using (Run run = new Run())
            {
                // The page at index 2 holds polling, one-tap and auto-update, and Button1 writes
                // all three; both check controls are stored as 1.
                run.Find<TabControl>("TabControl1").SelectedIndex = 2;
                run.Find<NumericUpDown>("NumericUpDown1").Value = 50;
                run.Find<RadioButton>("RadioButton1").Checked = true;
                run.Find<CheckBox>("CheckBox1").Checked = true;
                run.Find<Button>("Button1").PerformClick();
                Assert.Equal("50", run.Setting("Advanced", "polling"));
                Assert.Equal("1", run.Setting("Advanced", "onetap"));
                Assert.Equal("1", run.Setting("Advanced", "autoupdate"));
            }
        }

        [Fact]
        public void ChooseAndSaveTheJoystick()
        {
            // Two sticks, the first in gear 1, the second (the saved one) in gear 3: the chosen one is polled.
            using (Run run = new Run(new[] { "0 0", "32768 0" }, new[] { "Joysticks", "joystick", "1" }))
            {
                run.Tick();
                run.Tick();
                Assert.Equal(new[] { "key 3 down", "key 3 down" }, run.Keys());
                // Selecting the first list entry switches polling to that stick before anything is
                // saved; Distinct is needed because each tick repeats the press.
                run.Find<TabControl>("TabControl1").SelectedIndex = 3;
                run.Find<ListView>("ListView1").Items[0].Selected = true;
                run.Tick();
                run.Tick();
                Assert.Equal(new[] { "key 1 down" }, run.Keys().Distinct());
                run.Find<Button>("Button2").PerformClick();
                Assert.Equal("0", run.Setting("Joysticks", "joystick"));
            }
            using (Run run = new Run())
            {
                run.Find<TabControl>("TabControl1").SelectedIndex = 3;
                // Backdating settings.xml shows whether Button2 wrote it: with nothing selected
                // the year stays 2000, and after a selection it changes and joystick 0 is stored.
                File.SetLastWriteTimeUtc(run.In("settings.xml"), new DateTime(2000, 1, 1));
                run.Find<Button>("Button2").PerformClick();
                Assert.Equal(2000, File.GetLastWriteTimeUtc(run.In("settings.xml")).Year);
                run.Find<ListView>("ListView1").Items[0].Selected = true;
                Assert.Equal("Stand-in joystick", run.Find<ListBox>("ListBox1").SelectedItem.ToString());
                run.Find<Button>("Button2").PerformClick();
                Assert.NotEqual(2000, File.GetLastWriteTimeUtc(run.In("settings.xml")).Year);
                Assert.Equal("0", run.Setting("Joysticks", "joystick"));
            }
        }

        [Fact]
        public void UpdateDownloadsUnpacksAndStartsTheUpdater()
        {
            // A zip built in memory holding one readme.txt, the file the update is expected to
            // unpack.
            byte[] zip;
            using (MemoryStream stream = new MemoryStream())
            {
                using (ZipOutputStream output = new ZipOutputStream(stream))
                {
                    output.PutNextEntry(new ZipEntry("readme.txt"));
                    byte[] text = Encoding.ASCII.GetBytes("version 2.0");
                    output.Write(text, 0, text.Length);
                }
                zip = stream.ToArray();
            }
            // The version document served for every request not ending in .zip, announcing version
            // 2.0 and the package address.
            string xml = "<Nini><Section Name=\"Version\"><Key Name=\"version\" Value=\"2.0\" />"
                + "<Key Name=\"url\" Value=\"http://updates.example/h_shifter/update.zip\" /></Section></Nini>";
            // A plain HTTP server on 127.0.0.1 that answers proxy requests (under Mono an HttpListener prefix of
            // 127.0.0.1 turns away the Host updates.example with 400, and one of * or + listens on every address).
            List<string> asked = new List<string>();
            // Port 0 lets the system choose a free port, read back from LocalEndpoint for the
            // proxy address.
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            int port = ((IPEndPoint)server.LocalEndpoint).Port;
            Thread serving = new Thread(() =>
            {
                // Stopping the listener in finally makes AcceptTcpClient throw, which ends this
                // loop through the empty catch.
                try
                {
                    while (true)
                    {
                        using (TcpClient client = server.AcceptTcpClient())
                        using (NetworkStream stream = client.GetStream())
                        {
                            StreamReader reader = new StreamReader(stream);
                            // Through a proxy the request line carries the absolute URL, so its
                            // second space-separated part is the full address recorded in asked.
                            string url = reader.ReadLine().Split(' ')[1];
                            // Reads the headers up to the blank line and discards them before
                            // answering.
                            while (reader.ReadLine() != "")
                            {
                            }
                            lock (asked)
                            {
                                asked.Add(url);
                            }
                            byte[] body = url.EndsWith(".zip") ? zip : Encoding.ASCII.GetBytes(xml);
                            // Content-Length together with Connection: close lets the client read
                            // exactly one body per connection.
                            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                            stream.Write(head, 0, head.Length);
                            stream.Write(body, 0, body.Length);
                        }
                    }
                }
                catch (Exception)
                {
                }
            });
            // A background thread does not keep the test process alive while it is still blocked
            // in AcceptTcpClient.
            serving.IsBackground = true;
            serving.Start();
            // The default proxy is pointed at the local server and restored in finally, so later
            // tests get the old one back even if an assertion fails.
            IWebProxy oldProxy = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
            try
            {
                using (Run run = new Run())
                {
                    // Copies update.exe from the test output folder into the run folder, so the
                    // update step has an updater to start.
                    File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update.exe"), run.In("update.exe"));
                    run.Find<Button>("Button3").PerformClick();
                    // Waits up to 30 seconds, since readme.txt with the new text reaches the run
                    // folder only after both downloads and the unpacking.
                    Assert.True(run.Pump(() => File.Exists(run.In("readme.txt")) && File.ReadAllText(run.In("readme.txt")) == "version 2.0", 30000));
                    Assert.Equal(new[] { "Update available", "Joystick" }, run.Boxes);
                    Assert.Equal(new[] { "http://updates.example/h_shifter/version.xml", "http://updates.example/h_shifter/update.zip" }, asked);
                    Assert.True(File.Exists(run.In("update/readme.txt")));
                    Assert.True(File.Exists(run.In("settings.old")));
                }
            }
            finally
            {
                WebRequest.DefaultWebProxy = oldProxy;
                server.Stop();
            }
        }

        [Fact]
        public void ExitClosesTheForm()
        {
            using (Run run = new Run(Run.Neutral, "Advanced", "polling", "20"))
            {
                // After Exit the form is disposed and its polling timer no longer fires: 300 ms
                // with the stick in gear 1 sends nothing.
                run.Find<Button>("buttonExit").PerformClick();
                Assert.True(run.Form.IsDisposed);
                run.Stick("0 0");
                run.Pump(() => false, 300);
                Assert.Empty(run.Keys());
            }
        }
    }
}
