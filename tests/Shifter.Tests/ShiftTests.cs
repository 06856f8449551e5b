/*
 * Runs single-player rounds built from a text level and checks the Shifter plugin's log lines and
 * state against them. The tests cover config and Harmony patches at load, forcing the cave
 * interior, the interior scan, the timed chance roll, the tease and full shift cycles, and herding
 * toward an enemy. Each test builds a Round from a level string and a callback that sets Plugin
 * config entries. It then advances simulated time with RunTo or RunUntil, whose last argument is a
 * deadline, and reads r.Text, r.Queued and r.State. WalkNorth gives the shift tests one shared
 * walk, so the openings behind and ahead of Alice are known in advance.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Shifter.Tests
{
    /// <summary>Jobs 1-5: load, ForceMineshaft, the scan, the shift cycle and herding, in single-player rounds.</summary>
    public class ShiftTests
    {
        /// <summary>3 x 3 caves (every cave room has a free doorway, so every opening can shift), one facility room south.</summary>
        internal const string Caves = "interior Level3Flow 100\nmap Level3Flow\nCCC\nCCC\nCCC\n.F.\n\n";

        [Fact]
        public void Load_BindsAndWritesSettings_CreatesManager_PatchesGenerateNewFloor()
        {
            // The checks below read the config file and log written during this load, so it has to
            // come before them.
            Harness.Load();
            string cfg = File.ReadAllText(Path.Combine(Harness.Folder, "BepInEx", "config", "albeRix.Shifter.cfg"));
            // Each section header and three defaults are checked, so a renamed section or a
            // changed default for TriggerSeconds, ForceMineshaft or HerdMaxRooms fails here.
            foreach (string line in new[] { "[Timing]", "[Behaviour]", "[Loop]", "[Debug]", "TriggerSeconds = 150", "ForceMineshaft = false", "HerdMaxRooms = 8" })
                Assert.Contains(line, cfg);
            string log = File.ReadAllText(Path.Combine(Harness.Folder, "BepInEx", "LogOutput.log"));
            // Assert.Single over all log lines also fails if the load message is written twice.
            Assert.Single(log.Split('\n'), l => l.Contains("[Info   :  Shifter] Shifter 1.0.0 loaded."));
            Assert.IsType<Plugin>(Chainloader.PluginInfos[Plugin.Guid].Instance);
            Assert.Single(Object.FindObjectsByType<ShifterManager>(FindObjectsSortMode.None));

            // GenerateNewFloor must carry exactly one prefix, owned by the plugin's Harmony id,
            // and exactly one postfix declared in ForceMineshaftPatch; Assert.Single returns the
            // lone entry so its owner and type can be checked.
            Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(RoundManager), "GenerateNewFloor"));
            Assert.Equal(Plugin.Guid, Assert.Single(patches.Prefixes).owner);
            Assert.Equal(typeof(ForceMineshaftPatch), Assert.Single(patches.Postfixes).PatchMethod.DeclaringType);
        }

        [Theory]
        [InlineData(true, 1, "Level3Flow")]
        [InlineData(false, 0, "Level1Flow")]
        public void ForceMineshaft_GeneratesCaveInterior_AndPutsListBack(bool force, int id, string flow)
        {
            // Level1Flow has rarity 100 and Level3Flow rarity 0, so an unforced pick lands on id
            // 0, while ForceMineshaft must produce id 1 despite its zero weight.
            string level = "interior Level1Flow 100\ninterior Level3Flow 0\nmap Level1Flow\nF\n\nmap Level3Flow\nC\n\nplayer Alice 0 0\nend 1\n";
            using (var r = new Round(level, () => Plugin.ForceMineshaft.Value = force))
            {
                RoundManager rm = r.Session.Round;
                Assert.Equal(id, rm.currentDungeonType);
                Assert.Equal(flow, rm.dungeonGenerator.Generator.DungeonFlow.name);
                Assert.Equal(force, r.Text.Contains("ForceMineshaft: generating Level3Flow (interior 1)."));
                // Ids and rarities are read after generation: they must still be 0 and 1 with 100
                // and 0, so any weights the patch changed have been restored.
                var list = rm.currentLevel.dungeonFlowTypes;
                Assert.Equal(new[] { 0, 1 }, list.Select(e => e.id));
                Assert.Equal(new[] { 100, 0 }, list.Select(e => e.rarity));
            }
        }

        [Fact]
        public void ForceMineshaft_NoCaveInterior_WarnsAndLeavesTheChoice()
        {
            // Neither interior is Level3Flow, so forcing has no target: the warning is logged,
            // interior 0 is kept and both list entries survive.
            string level = "interior Level1Flow 100\ninterior Level2Flow 0\nmap Level1Flow\nF\n\nmap Level2Flow\nF\n\nplayer Alice 0 0\nend 1\n";
            using (var r = new Round(level, () => Plugin.ForceMineshaft.Value = true))
            {
                Assert.Contains("ForceMineshaft: couldn't find the Mineshaft interior", r.Text);
                Assert.Equal(0, r.Session.Round.currentDungeonType);
                Assert.Equal(2, r.Session.Round.currentLevel.dungeonFlowTypes.Length);
            }
        }

        [Fact]
        public void Scan_LogsTilesOpeningsAndSwapSpots()
        {
            // Counted by hand: 7 connections among the six caves plus one exit; of the 14 cave crossings,
            // 6 have a copy that leads back (b->a, b->c, e->d, e->f, d->a, f->c) and 12 a copy 2+ rooms off.
            string level = "interior Level3Flow 100\nmap Level3Flow\nCCC\nCCC\n.F.\n\nplayer Alice 2 1\nend 0.2\n";
            // A minimum of 2 rooms is what makes 12 of the 14 crossings count as far swaps.
            using (var r = new Round(level, () => Plugin.FarSwapMinRooms.Value = 2))
            {
                r.RunTo(0.2f);
                // Seven tiles are the six caves plus the facility room, and the eighth connection
                // is the cave exit into it, the one opening that leads out.
                Assert.Contains("Interior scanned: 7 tiles, 6 cave tiles, 8 connections, 8 cave openings that can shift (1 lead out of the caves).", r.Text);
                Assert.Contains("Swap spots in this interior: 6 of 14 cave crossings can loop, 12 can far-swap.", r.Text);
            }
        }

        /// <summary>Alice walks north from the bottom cave room to the top one: through openings 8 (2,1)-(1,1) and 3 (1,1)-(0,1).</summary>
        private static Round WalkNorth(System.Action settings, string more = "")
        {
            // TriggerSeconds 5 with chance 1 makes the first shift fire as soon as a roll is
            // allowed, and settings runs last so a test can override any of these.
            return new Round(Caves + "player Alice 2 1\nat 1 forward 7\n" + more + "end 200\n", () =>
            {
                Plugin.DebugChat.Value = true;
                Plugin.TriggerSeconds.Value = 5f;
                Plugin.TriggerChance.Value = 1f;
                settings();
            });
        }

        [Fact]
        public void ChanceRoll_CountsCaveTimeOnly_RechecksAfterFailing_ShiftsOnSuccess()
        {
            // Row 3, column 1 is the facility room; Alice walks into the caves only at 32 s.
            string level = Caves + "player Alice 3 1\nat 32 forward 2.5\nend 200\n";
            using (var r = new Round(level, () =>
            {
                Plugin.DebugChat.Value = true;
                Plugin.TriggerSeconds.Value = 5f;
                Plugin.TriggerChance.Value = 0f;
                Plugin.RecheckSeconds.Value = 10f;
            }))
            {
                // In the facility room no cave time builds up, so nothing rolls once the first 30 s are over.
                r.RunTo(33.5f);
                Assert.DoesNotContain("roll", r.Text);
                // With chance 0 every roll fails, and the first roll needs 5 s of cave time after
                // she enters at 32 s, so it lands later than 38 s.
                Assert.True(r.RunUntil("not this time. Next check in 10s.", 40f));
                float first = r.Time;
                Assert.True(first > 38f);
                Assert.True(r.RunUntil(() => r.Count("not this time") == 2, 60f));
                // The second roll comes RecheckSeconds (10) after the first, allowing half a
                // second of frame slack.
                Assert.InRange(r.Time - first, 10f, 10.5f);
                // The raised chance is read by the next recheck, so the shift lands 20 s after the
                // first roll.
                Plugin.TriggerChance.Value = 1f;
                Assert.True(r.RunUntil("<= 1.00, shifting!", r.Time + 10.5f));
                Assert.InRange(r.Time - first, 20f, 20.5f);
            }
        }

        [Fact]
        public void Tease_FirstShiftSealsOneOpeningBehind_ReopensUnseen_ThenTeaseCooldown()
        {
            // Alice looks back at the opening from 29 s to 33 s: it waits until she looks away.
            using (var r = WalkNorth(() =>
            {
                Plugin.TeaseSeconds.Value = 8f;
                Plugin.TeaseCooldownSeconds.Value = 20f;
            }, "at 29 turn 180\nat 33 turn 180\n"))
            {
                Assert.True(r.RunUntil("Tease shift started for Alice.", 31f));
                // The opening between (1,1) and (0,1), the last one Alice walked through before
                // the tease.
                int behind = r.Conn(1, 1, 0, 1);
                r.RunTo(32.9f);
                // She faces it from 29 s, so at 32.9 s it is still only queued and nothing is
                // sealed.
                Assert.Equal(new[] { behind }, r.Queued);
                Assert.Empty(r.State.Sealed);
                // Once she turns away at 33 s it seals within a second.
                Assert.True(r.RunUntil("Sealed opening #" + behind + " (1 sealed", 34f));
                Assert.Equal(new[] { behind }, r.State.Sealed.Keys);
                // After TeaseSeconds (8) the opening reopens unseen and the 20 s tease cooldown
                // starts.
                Assert.True(r.RunUntil("Cave back to normal. Cooldown 20s.", 48f));
                Assert.Contains("Reopened #" + behind + " (0 left)", r.Text);
                Assert.Empty(r.State.Sealed);
                float end = r.Time;
                Assert.True(r.RunUntil(() => r.Count("shifting!") == 2, 90f));
                // The next successful roll must wait out that whole cooldown.
                Assert.True(r.Time >= end + 20f);
                // The shift after a tease is a full shift, not another tease.
                Assert.True(r.RunUntil("The cave is shifting", r.Time + 1f));
            }
        }

        [Fact]
        public void FullShift_SealsBehindExitsAhead_Replans_ForcesReopenWhenLookedAt_ThenCooldown()
        {
            using (var r = WalkNorth(() =>
            {
                // With the tease off, the first shift is a full one.
                Plugin.FirstShiftTease.Value = false;
                Plugin.EventSeconds.Value = 20f;
                Plugin.AheadReplanSeconds.Value = 4f;
                Plugin.ForceRevertSeconds.Value = 5f;
                Plugin.CooldownSeconds.Value = 15f;
                Plugin.MaxChangesPerSecond.Value = 4f;
            }, "at 48 turn 180\n"))
            {
                Assert.True(r.RunUntil("The cave is shifting (5 openings queued, triggered by Alice).", 31f));
                // The two openings Alice passed through and the cave exit south of (2,1) are
                // always among the queued openings.
                int[] fixedOnes = { r.Conn(1, 1, 0, 1), r.Conn(2, 1, 1, 1), r.Conn(2, 1, 3, 1) };
                var queued = r.Queued.ToArray();
                Assert.Subset(queued.ToHashSet(), fixedOnes.ToHashSet());
                // Every other queued opening lies between two cave rooms.
                Assert.All(queued.Except(fixedOnes), c => Assert.Contains(c, r.State.CaveInternal));
                // Nobody looks back: all of them are sealed in a few ticks.
                r.RunTo(33f);
                // With nobody looking and 4 changes a second, all five are sealed within two
                // seconds.
                Assert.Equal(queued.OrderBy(c => c), r.State.Sealed.Keys.OrderBy(c => c));
                // AheadReplanSeconds 4 makes the ahead-of-player queue refill within the window.
                Assert.True(r.RunUntil("Re-planned: 2 more openings ahead of Alice queued.", 40f));

                // EventSeconds 20 from the start near 31 s ends the shift by 51 s.
                Assert.True(r.RunUntil("Time's up.", 51f));
                float up = r.Time;
                Assert.True(r.RunUntil("Cave back to normal. Cooldown 15s.", 60f));
                // Alice now faces the openings she came through: those wait for the forced reopen.
                Assert.Contains("Reopened #" + fixedOnes[0] + " (forced)", r.Text);
                // The faced opening stays sealed until ForceRevertSeconds (5) after time's up.
                Assert.True(r.Time >= up + 5f);
                Assert.Empty(r.State.Sealed);
                float end = r.Time;
                Assert.True(r.RunUntil(() => r.Count("shifting!") == 2, 90f));
                // The next shift waits the full 15 s cooldown.
                Assert.True(r.Time >= end + 15f);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Herding_KeepsRouteToNearestEnemyNotIgnoredOpen(bool ignoreCrawler)
        {
            // Alice walks east along the middle row; the crawler waits where she started, 2 rooms back.
            string level = Caves + "player Alice 1 0\nenemy Crawler 1 0\nenemy Hoarding bug 0 2\nat 0.5 turn 90\nat 1 forward 7\nend 200\n";
            // Alice and the crawler both start at (1,0); she turns east and walks to (1,2),
            // leaving the crawler two rooms back, while the hoarding bug sits at (0,2).
            using (var r = new Round(level, () =>
            {
                Plugin.DebugChat.Value = true;
                Plugin.TriggerSeconds.Value = 5f;
                Plugin.TriggerChance.Value = 1f;
                Plugin.FirstShiftTease.Value = false;
                Plugin.MaxChangesPerSecond.Value = 4f;
                Plugin.AheadReplanSeconds.Value = 3f;
                Plugin.AheadCount.Value = 6;
                Plugin.MaxSealedAtOnce.Value = 4;
                // The list has a leading space and mixed case, so both names are dropped only if
                // matching trims and ignores case.
                if (ignoreCrawler) Plugin.HerdIgnoreEnemies.Value = " crawler, HOARDING BUG";
            }))
            {
                Assert.True(r.RunUntil("The cave is shifting", 31f));
                // The two openings between Alice and the crawler along the middle row.
                int[] route = { r.Conn(1, 0, 1, 1), r.Conn(1, 1, 1, 2) };
                Assert.Equal(!ignoreCrawler, r.Text.Contains("Herding Alice toward Crawler, 2 rooms away (4 side passages to close)."));
                if (ignoreCrawler)
                {
                    Assert.DoesNotContain("Herding", r.Text);
                    Assert.Subset(r.Queued.ToHashSet(), route.ToHashSet());
                    return;
                }
                // Six openings ahead are queued, but only four may be sealed: the side passages go first.
                Assert.True(r.RunUntil(() => r.State.Sealed.Count == 4, 35f));
                // herdSides is a private field of the manager, read through Harness.Get; the first
                // four seals must be exactly those side passages.
                Assert.Equal(Harness.Get<HashSet<int>>(Harness.Manager, "herdSides").OrderBy(c => c), r.State.Sealed.Keys.OrderBy(c => c));
                // Frame by frame until 45 s the route back to the crawler is never queued or
                // sealed.
                while (r.Time < 45f)
                {
                    r.Session.RunFrame();
                    Assert.DoesNotContain(route[0], r.Queued.Concat(r.State.Sealed.Keys));
                    Assert.DoesNotContain(route[1], r.Queued.Concat(r.State.Sealed.Keys));
                }
                Assert.True(r.State.Sealed.Count >= 3);
            }
        }

        [Fact]
        public void Tease_NextRound_IsNotHeldBackByTheLastRoundsHerdRoute()
        {
            // {0} is filled with the key pressed at 9 s; both rounds share the eastward walk.
            const string eastward = "player Alice 1 0\nat 0.5 turn 90\nat 1 forward 7\nat 9 key {0}\nend 20\n";
            // Each round takes keys and chat output on and changes up to 4 openings a second.
            System.Action keys = () => { Plugin.DebugKeys.Value = Plugin.DebugChat.Value = true; Plugin.MaxChangesPerSecond.Value = 4f; };
            // Round 1: a full shift herds Alice back toward the crawler, through openings 5 and 7.
            using (var r = new Round(Caves + "enemy Crawler 1 0\n" + string.Format(eastward, "F7"), keys))
                Assert.True(r.RunUntil("Herding Alice toward Crawler, 2 rooms away", 10f));
            // Round 2, no enemies: the tease seals the opening Alice last walked through.
            using (var r = new Round(Caves + string.Format(eastward, "Shift+F7"), keys))
            {
                Assert.True(r.RunUntil("Tease shift started for Alice.", 10f));
                // The opening between (1,1) and (1,2), which was on round 1's herd route.
                int behind = r.Conn(1, 1, 1, 2);
                // Only that opening is queued, so the earlier route does not shield it.
                Assert.Equal(new[] { behind }, r.Queued);
                Assert.True(r.RunUntil("Sealed opening #" + behind, 12f));
            }
        }
    }
}
