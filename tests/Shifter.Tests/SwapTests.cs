/*
 * Checks room swaps for the local player in a cave block ringed by facility rooms: loops into a
 * copy of the room just left, far swaps into a copy at least FarSwapMinRooms away, the global loop
 * cooldown, the order the two chance bands are tried, swaps armed only during a full shift, and
 * the safety net that puts a falling player back. Play appends a timeline to the ring map, ends
 * the round at 30 s and sets SwapMaxNudge to 0, so Alice lands on the exact matching spot and
 * positions can be compared.
 */
using System;
using UnityEngine;
using Xunit;

namespace Shifter.Tests
{
    /// <summary>Jobs 7 and 8 for the local player: loops, far swaps, their cooldowns and the safety net.</summary>
    public class SwapTests
    {
        /// <summary>3 x 3 caves inside a facility ring: every cave room is open on all four sides, so copies match.</summary>
        private const string Ring = "interior Level3Flow 100\nmap Level3Flow\nFFFFF\nFCCCF\nFCCCF\nFCCCF\nFFFFF\n\nplayer Alice 3 2\n";

        /// <summary>Alice walks north from the bottom cave room into the middle one and stops just past its centre.</summary>
        private const string IntoMiddle = "at 0.5 forward 2.6\n";

        /// <summary>
        /// Settings runs after the defaults, so a test can override them.
        /// </summary>
        private static Round Play(string timeline, Action settings)
        {
            return new Round(Ring + timeline + "end 30\n", () =>
            {
                Plugin.DebugChat.Value = true;
                Plugin.SwapMaxNudge.Value = 0f;
                settings();
            });
        }

        [Theory]
        [InlineData("OnlyLoops", "loop: Alice -> other CaveRoom(Clone), which leads back into CaveRoom(Clone).")]
        [InlineData("OnlyFarSwaps", "far swap: Alice -> another CaveRoom(Clone) (2 rooms away).")]
        [InlineData("LoopChance", "loop: Alice")]
        [InlineData("FarSwapChance", "far swap: Alice")]
        [InlineData("TooSoon", null)]
        public void Swap_PutsLocalPlayerInAnotherCopyOfTheRoom(string mode, string logged)
        {
            using (var r = Play(IntoMiddle, () =>
            {
                Plugin.FarSwapMinRooms.Value = 2;
                // TooSoon keeps loop chance 1 but needs 60 s in the caves, so nothing may fire
                // within the 5 s run.
                Plugin.SwapMinCaveSeconds.Value = mode == "TooSoon" ? 60f : 1f;
                Plugin.OnlyLoops.Value = mode == "OnlyLoops";
                Plugin.OnlyFarSwaps.Value = mode == "OnlyFarSwaps";
                Plugin.LoopChance.Value = mode == "LoopChance" || mode == "TooSoon" ? 1f : 0f;
                Plugin.FarSwapChance.Value = mode == "FarSwapChance" ? 1f : 0f;
            }))
            {
                r.RunTo(5f);
                // The position is raised 0.5 m so the lookup finds the tile under her feet.
                DunGen.Tile middle = r.Tile(2, 2), now = r.State.FindTile(r.Position + Vector3.up * 0.5f, null);
                if (logged == null)
                {
                    Assert.DoesNotContain("swap:", r.Text);
                    Assert.DoesNotContain("loop:", r.Text);
                    Assert.Same(middle, now);
                    return;
                }
                Assert.Contains(logged, r.Text);
                Assert.NotSame(middle, now);
                // Same prefab but a different tile means she was moved into a copy.
                Assert.Same(middle.Prefab, now.Prefab);
                // Same spot in the copy as where her walk ends in the middle room.
                Vector3 spot = middle.transform.InverseTransformPoint(new Vector3(20f, 0f, -19.6f));
                Assert.True(Vector3.Distance(spot, now.transform.InverseTransformPoint(r.Position)) < 0.2f);
                // Far swaps must land at least FarSwapMinRooms (2) rooms away.
                if (mode.StartsWith("Far")) Assert.True(r.State.TileDistance(middle, now) >= 2);
            }
        }

        [Theory]
        [InlineData(120f, 1)]
        [InlineData(0f, 2)]
        public void GlobalCooldown_BlocksTheNextLoop(float cooldown, int loops)
        {
            // After the loop Alice waits out her own short pause, then walks through the next opening.
            using (var r = Play(IntoMiddle + "at 6 forward 4\n", () =>
            {
                Plugin.OnlyLoops.Value = true;
                Plugin.LoopGlobalCooldown.Value = cooldown;
            }))
            {
                // A 120 s cooldown blocks the second loop within 11 s; 0 lets both loops happen.
                r.RunTo(11f);
                Assert.Equal(loops, r.Count("loop: Alice"));
                Assert.Contains("No loops for anyone for " + cooldown.ToString("0") + "s.", r.Text);
            }
        }

        [Fact]
        public void ChanceBands_FarSwapFirst_ThenLoopWhileFarSwapsAreBlocked()
        {
            using (var r = Play(IntoMiddle + "at 12 forward 4\n", () =>
            {
                Plugin.SwapMinCaveSeconds.Value = 1f;
                Plugin.FarSwapMinRooms.Value = 2;
                Plugin.FarSwapChance.Value = 1f;
                Plugin.LoopChance.Value = 1f;
            }))
            {
                // With both chances at 1 the far swap is tried first, and while far swaps are
                // blocked the next opening loops instead.
                Assert.True(r.RunUntil("far swap: Alice", 5f));
                Assert.True(r.RunUntil("loop: Alice", 17f));
                Assert.Equal(1, r.Count("far swap:"));
            }
        }

        [Fact]
        public void ShiftOnlySwaps_ArmedAtFullShift_OneSpentPerSwap_DisarmedAtEnd()
        {
            // F7 at 4 s starts a full shift, Alice walks back through the opening at 5 s, and each
            // Shift+F10 prints a status line with the armed count.
            string keys = "at 4 key F7\nat 4.5 key Shift+F10\nat 5 back 3\nat 9 key F10\nat 9.5 key Shift+F10\n";
            using (var r = Play(IntoMiddle + keys, () =>
            {
                Plugin.DebugKeys.Value = true;
                Plugin.SwapsOnlyDuringShifts.Value = true;
                Plugin.SwapMinCaveSeconds.Value = 1f;
                Plugin.LoopChance.Value = 1f;
            }))
            {
                // Not armed: the first opening is just walked through.
                r.RunTo(4f);
                // Before the shift nothing is armed, so the first opening is simply walked
                // through.
                Assert.DoesNotContain("loop:", r.Text);
                Assert.True(r.RunUntil("Room swaps armed for Alice (2).", 4.2f));
                Assert.True(r.RunUntil("| 2 swaps armed,", 5f));
                Assert.True(r.RunUntil("you're back in the CaveRoom you just left (1 left this shift).", 9f));
                Assert.True(r.RunUntil("| 0 swaps armed,", 10f));
            }
        }

        [Theory]
        [InlineData(0f, 2f, true)]
        [InlineData(1f, 8f, true)]
        [InlineData(3.5f, 8f, false)]
        public void SafetyNet_PutsPlayerBackWhenFallingRightAfterASwap(float after, float drop, bool putBack)
        {
            // Within 0.5 s of the swap any fall of 0.9 m counts, within 3 s a fall of 6 m.
            using (var r = Play(IntoMiddle, () => Plugin.OnlyLoops.Value = true))
            {
                // before ends as her position in the frame just before the loop moved her.
                Vector3 before = r.Position;
                while (!r.Text.Contains("loop: Alice"))
                {
                    Assert.True(r.Time < 5f);
                    before = r.Position;
                    r.Session.RunFrame();
                }
                r.RunTo(r.Time + after);
                // The cases trace the thresholds: 2 m at once exceeds 0.9 m, 8 m after 1 s exceeds
                // 6 m, and after 3.5 s the net no longer applies.
                r.Session.LocalPlayer.transform.position += Vector3.down * drop;
                r.Session.RunFrame();
                Assert.Equal(putBack, r.Text.Contains("Swap safety net: player fell out of the level after a swap, putting them back."));
                if (putBack) Assert.True(Vector3.Distance(before, r.Position) < 0.3f);
                else Assert.True(r.Position.y < -7f);
            }
        }
    }
}
