/*
 * Runs real multiplayer rounds by starting GameHost as separate dotnet processes, one host and one
 * or more clients on a free loopback port, each in a fresh folder holding its own settings file
 * and level script. Tests poll each process's combined output and error text with WaitFor. The
 * using blocks nest so clients start only after the host logs that it loaded, and are killed
 * before it. Seal numbers are pulled out of the text by regex and compared as sets between host
 * and clients.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Shifter.Tests
{
    /// <summary>Jobs 6 and 7 over the network: GameHost processes as host and clients on loopback.</summary>
    public class NetworkTests
    {
        /// <summary>One GameHost process in a working folder of its own, with its settings file written first.</summary>
        private sealed class Peer : IDisposable
        {
            private readonly Process process;
            /// <summary>
            /// Lines arrive on the process's reader threads, so every access locks this builder.
            /// </summary>
            private readonly StringBuilder output = new StringBuilder();

            public Peer(string level, string settings, string role, int port)
            {
                Harness.Load();
                // A GUID-named folder per process keeps the settings, level and saved files of
                // peers running at the same time apart.
                string dir = Path.Combine(Harness.Folder, role + "-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
                // Both files are written before the process starts, so GameHost finds them in its
                // working folder at launch.
                File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "albeRix.Shifter.cfg"), settings);
                File.WriteAllText(Path.Combine(dir, "round.level"), level);
                var start = new ProcessStartInfo("dotnet")
                {
                    WorkingDirectory = dir,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false
                };
                // Arguments are the GameHost assembly beside the tests, the level file relative to
                // the working folder, --host or --client, and the port; ArgumentList passes each
                // as a separate argument.
                foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "GameHost.dll"), "round.level", "--" + role, port.ToString() })
                    start.ArgumentList.Add(a);
                process = new Process { StartInfo = start };
                // e.Data is null when a stream closes; AppendLine then adds just an empty line.
                process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                process.Start();
                // Asynchronous reading can only begin after Start.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }

            public string Text
            {
                get { lock (output) return output.ToString(); }
            }

            /// <summary>
            /// Polls every 50 ms until seen accepts the whole text so far, returning false once
            /// more than seconds have passed; the predicate sees the full text each time, so it can
            /// count matches.
            /// </summary>
            public bool WaitFor(Func<string, bool> seen, int seconds)
            {
                var clock = Stopwatch.StartNew();
                while (!seen(Text))
                {
                    if (clock.Elapsed.TotalSeconds > seconds) return false;
                    Thread.Sleep(50);
                }
                return true;
            }

            public void Dispose()
            {
                // A process still running, for example after a failed assertion, is killed; one
                // that reached its scripted end is only disposed.
                if (!process.HasExited) process.Kill();
                process.Dispose();
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose a free loopback port, and the listener is stopped at
            // once so GameHost can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static HashSet<int> Numbers(string text, string pattern)
        {
            // Collects the first capture group of every match as integers, so repeats merge: text
            // with "Sealed opening #4 (" twice and "#9 (" once gives {4, 9}.
            return new HashSet<int>(Regex.Matches(text, pattern).Select(m => int.Parse(m.Groups[1].Value)));
        }

        [Fact]
        public void ClientSync_ClientsApplyHostSeals_LateClientAsksForTheCurrentSet()
        {
            // Alice (host) walks north through the middle column; Bob and Carol stand behind walls.
            string level = ShiftTests.Caves + "player Alice 2 1\nplayer Bob 2 0\nplayer Carol 2 2\n";
            // The host has debug keys for F7, two changes per second and a 60-second event time;
            // clients only log and chat.
            string host = "[Debug]\nDebugChat = true\nDebugKeys = true\n[Behaviour]\nMaxChangesPerSecond = 2\n[Timing]\nEventSeconds = 60\n";
            string client = "[Debug]\nDebugChat = true\nVerboseLogging = true\n";
            // Host lines give the number as #n, client lines put it after a closing bracket, so
            // each side has its own pattern.
            const string hostSeal = @"Sealed opening #(\d+) \(", clientSeal = @"\] Sealed opening (\d+) \(";
            int port = FreePort();
            // The host walks forward from 0.5s, forces a shift with F7 at 7s and ends at 18s.
            using (var h = new Peer(level + "at 0.5 forward 5\nat 7 key F7\nend 18\n", host, "host", port))
            {
                // The first client starts only once the host has loaded, within 20 seconds.
                Assert.True(h.WaitFor(t => t.Contains("Shifter 1.0.0 loaded."), 20));
                using (var bob = new Peer(level + "end 14\n", client, "client", port))
                {
                    // Once the host has at least three seals the set is snapshotted; both clients
                    // are later compared against it, so the test expects no seal changes in the
                    // seconds that follow.
                    Assert.True(h.WaitFor(t => Regex.Matches(t, hostSeal).Count >= 3, 20), h.Text);
                    HashSet<int> sealedNow = Numbers(h.Text, hostSeal);
                    // The late client ends its own script at 3 seconds.
                    using (var carol = new Peer(level + "end 3\n", client, "client", port))
                    {
                        // The late client must receive the current set as a single "Host sealed"
                        // message.
                        Assert.True(carol.WaitFor(t => t.Contains("Host sealed: "), 15), carol.Text);
                        Assert.True(bob.WaitFor(t => Numbers(t, clientSeal).SetEquals(sealedNow), 5), bob.Text);
                        // The client connected from the start got the seals one at a time, each
                        // shown in chat as "1 openings sealed now".
                        Assert.Contains("CHAT: <color=#c8a060>[Shifter]</color> Host sealed: 1 openings sealed now.", bob.Text);
                        // The late client gets the whole set in one message.
                        Assert.Contains("Host sealed: " + sealedNow.Count + " openings sealed now.", carol.Text);
                        Assert.Equal(sealedNow, Numbers(carol.Text, clientSeal));
                    }
                }
            }
        }

        [Fact]
        public void ClientSwaps_ArmedByHost_LoopBlocksHost_DisarmedAtEnd()
        {
            // Bob (client) loops in the caves while Alice (host) waits in a facility corner.
            string level = "interior Level3Flow 100\nmap Level3Flow\nFFFFF\nFCCCF\nFCCCF\nFCCCF\nFFFFF\n\nplayer Alice 0 0\nplayer Bob 3 2\n";
            // Both sides allow room swaps only during shifts.
            string both = "[Debug]\nDebugChat = true\nDebugKeys = true\n[Loop]\nSwapsOnlyDuringShifts = true\n";
            // The host neither seals cave exits nor queues openings ahead.
            string host = both + "[Behaviour]\nSealCaveExits = false\nAheadCount = 0\n";
            // The client makes any swap a loop and never a far swap, with a one-second minimum
            // cave time.
            string client = both + "LoopChance = 1\nFarSwapChance = 0\nSwapMinCaveSeconds = 1\nSwapMaxNudge = 0\n";
            int port = FreePort();
            // The host forces a shift at 5s, prints status at 14s, reopens everything at 15s and
            // ends at 24s.
            using (var h = new Peer(level + "at 5 key F7\nat 14 key Shift+F10\nat 15 key F10\nend 24\n", host, "host", port))
            {
                Assert.True(h.WaitFor(t => t.Contains("Shifter 1.0.0 loaded."), 20));
                using (var bob = new Peer(level + "at 6 key Shift+F10\nat 7 forward 2.6\nat 17 key Shift+F10\nend 19\n", client, "client", port))
                {
                    // The host must arm two swaps for the client player and none for itself.
                    Assert.True(h.WaitFor(t => t.Contains("Room swaps armed for Bob (2)."), 15), h.Text);
                    Assert.DoesNotContain("Room swaps armed for Alice", h.Text);
                    Assert.True(bob.WaitFor(t => t.Contains("| client | 2 swaps armed,"), 10), bob.Text);
                    // The client logs its loop with one swap still left this shift.
                    Assert.True(bob.WaitFor(t => t.Contains("loop: Bob") && t.Contains("(1 left this shift)"), 10), bob.Text);
                    // A loop starts a shared 120-second block on loops for every player.
                    Assert.True(h.WaitFor(t => t.Contains("A player was looped. No loops for anyone for 120s."), 5), h.Text);
                    Assert.True(h.WaitFor(t => t.Contains("Status:"), 10), h.Text);
                    // The status printed at 14s must show between 100 and 120 seconds left, since
                    // the loop happened some seconds before.
                    Assert.InRange(int.Parse(Regex.Match(h.Text, @"loop cooldown (\d+)s").Groups[1].Value), 100, 120);
                    // After the host's reopen at 15s, the client's status at 17s must report zero
                    // armed swaps.
                    Assert.True(bob.WaitFor(t => t.Contains("| client | 0 swaps armed,"), 20), bob.Text);
                }
            }
        }
    }
}
