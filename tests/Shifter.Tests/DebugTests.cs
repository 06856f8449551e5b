/*
 * Drives the debug features through scripted rounds built by Play, which adds a timeline of timed
 * key presses to the shared cave map and turns debug keys on before any test-specific settings.
 * Each test advances simulated time with RunTo or RunUntil, then checks the captured log and chat
 * text together with the live seal state and spawned objects. Status lines are matched by regex
 * because their countdown and cave-time figures depend on where the frame lands.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Shifter.Tests
{
    /// <summary>Jobs 9-11: the debug keys, the F9 photo tour, DebugChat and DebugTint.</summary>
    public class DebugTests
    {
        /// <summary>
        /// The script is the cave map, one player, the caller's timeline and an end at 30 seconds;
        /// the pieces are joined without separators, so every timeline line must end in a newline.
        /// </summary>
        private static Round Play(string timeline, Action settings)
        {
            return new Round(ShiftTests.Caves + "player Alice 2 1\n" + timeline + "end 30\n", () =>
            {
                // The defaults are set before the caller's action runs, so a test can override
                // them; a null action keeps them.
                Plugin.DebugKeys.Value = true;
                Plugin.MaxChangesPerSecond.Value = 4f;
                settings?.Invoke();
            });
        }

        [Fact]
        public void DebugKeys_FullShift_Tease_ReopenAll_Status()
        {
            // The timeline asks for status at 0.5s, a full shift at 1s, a tease at 3s, a reopen at
            // 5s and status again at 5.5s.
            string keys = "at 0.5 key Shift+F10\nat 1 key F7\nat 3 key Shift+F7\nat 5 key F10\nat 5.5 key Shift+F10\n";
            using (var r = Play(keys, null))
            {
                r.RunTo(0.6f);
                // Two countdown values are accepted because the whole-second display can land
                // either way for a read this early; the pipes and brackets are escaped so they
                // match literally.
                const string idle = @"Status: you are in cave: CaveRoom \| phase Idle, 0 sealed, 0 queued, next shift possible in (29|30)s \| swaps any time \(cave time \d/60s\), loop cooldown 0s, far-swap cooldown 0s";
                // The same status text must reach both the Info log and chat.
                Assert.Matches(@"\[Info   :  Shifter\] " + idle, r.Text);
                Assert.Matches(@"CHAT: <color=#c8a060>\[Shifter\]</color> " + idle, r.Text);

                // RunUntil gives false if the text has not appeared by 1.1 seconds, which fails
                // the test.
                Assert.True(r.RunUntil("The cave is shifting", 1.1f));
                Assert.Contains("triggered by Alice", r.Text);
                r.RunTo(2.9f);
                Assert.NotEmpty(r.State.Sealed);

                // The tease replaces the full shift: every seal is cleared and exactly one opening
                // is left queued.
                Assert.True(r.RunUntil("Tease shift started for Alice.", 3.1f));
                Assert.Empty(r.State.Sealed);
                Assert.Single(r.Queued);

                r.RunTo(5.6f);
                Assert.Empty(r.State.Sealed);
                Assert.Empty(r.Queued);
                // After the reopen the wait shown is 119 or 120 seconds, not the 29 or 30 seen at
                // the start.
                Assert.Matches("phase Idle, 0 sealed, 0 queued, next shift possible in 1(19|20)s", r.Text);

                // With debug keys turned off mid-round neither press may act, so the counts stay
                // at one shift announcement and the two status lines printed earlier.
                Plugin.DebugKeys.Value = false;
                r.Press(Key.F7);
                r.Press(Key.LeftShift, Key.F10);
                Assert.Equal(1, r.Count("The cave is shifting"));
                Assert.Equal(2, r.Count("[Info   :  Shifter] Status:"));
            }
        }

        [Fact]
        public void PhotoTour_SavesBeforeAndAfterPngs_AndPutsEverythingBack()
        {
            // F9 at 1.5s falls inside the shift forced at 1s and must be refused; F10 at 2s
            // reopens, so F9 at 2.5s runs the tour.
            using (var r = Play("at 1 key F7\nat 1.5 key F9\nat 2 key F10\nat 2.5 key F9\n", null))
            {
                Assert.True(r.RunUntil("Photo tour skipped: a shift is in progress.", 1.6f));
                // The tour spends simulated time, so this waits up to 20 seconds.
                Assert.True(r.RunUntil("Photo tour saved 10 screenshots to ", 20f));
                // The folder is read from the rest of the log line after "to".
                string dir = Regex.Match(r.Text, "Photo tour saved 10 screenshots to (.*)").Groups[1].Value.Trim();
                Assert.StartsWith(Path.Combine(Harness.Folder, "BepInEx", "Shifter_Photos"), dir);
                string[] files = Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f).ToArray();
                Assert.Equal(10, files.Length);
                // Sorted names come in before/after pairs at i and i+1; for i = 4 the pattern is
                // ^02_opening\d+_A_before.png$ and the next name is the same with _B_after.
                for (int i = 0; i < 10; i += 2)
                {
                    Assert.Matches("^0" + i / 2 + "_opening\\d+_A_before.png$", files[i]);
                    Assert.Equal(files[i].Replace("_A_before", "_B_after"), files[i + 1]);
                }
                // Every saved file must begin with these eight bytes.
                byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
                Assert.All(files, f => Assert.Equal(png, File.ReadAllBytes(Path.Combine(dir, f)).Take(8)));

                // One more frame runs before checking that seals are gone, the HUD is shown again
                // and the camera is back at its local offset.
                r.Session.RunFrame();
                Assert.Empty(r.State.Sealed);
                Assert.False(r.Session.Hud.hudHidden);
                Assert.Equal(new Vector3(0f, 1.6f, 0f), r.Session.LocalPlayer.gameplayCamera.transform.localPosition);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DebugChatAndTint_OnlyWhenOn(bool on)
        {
            // F7 at 1s starts a shift and Shift+F10 at 2.5s prints status, which goes to chat
            // whether or not DebugChat is on.
            using (var r = Play("at 1 key F7\nat 2.5 key Shift+F10\n", () =>
            {
                Plugin.DebugChat.Value = on;
                Plugin.DebugTint.Value = on;
            }))
            {
                r.RunTo(2.6f);
                // Only lines the harness prefixes with "CHAT: " count as chat.
                string[] chat = r.Text.Split('\n').Where(l => l.StartsWith("CHAT: ")).ToArray();
                Assert.Contains(chat, l => l.Contains("Status: you are in cave"));
                Assert.Equal(on, chat.Any(l => l.Contains("Interior ready: 9 cave tiles, 13 openings can shift.")));
                Assert.Equal(on, chat.Any(l => l.Contains("F7: forcing a full shift.")));
                // With DebugChat off the status reply must be the only chat line.
                if (!on) Assert.Single(chat);

                // Every copy Shifter spawned is red when tinted; the rooms it copied from keep their colour.
                var renderers = r.State.Sealed.Values.SelectMany(s => s.Spawned).SelectMany(g => g.GetComponentsInChildren<Renderer>(true)).ToArray();
                // At least one copy must exist, otherwise the loop below would pass with nothing
                // checked.
                Assert.NotEmpty(renderers);
                foreach (Renderer rend in renderers)
                {
                    Color c = rend.sharedMaterial.GetColor("_Color");
                    // A colour counts as red when green is under 30% of red: red 1.0 with green
                    // 0.2 passes, while the room colour below (red 0.45, green 0.38) fails.
                    Assert.Equal(on, c.g < c.r * 0.3f);
                }
                // The source room's doorway blocker must keep this exact colour in both runs.
                Color room = r.Tile(0, 0).AllDoorways[0].BlockerSceneObjects[0].GetComponent<Renderer>().sharedMaterial.GetColor("_Color");
                Assert.Equal(new Color(0.45f, 0.38f, 0.3f, 1f), room);
            }
        }
    }
}
