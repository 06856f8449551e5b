/*
 * Checks the rules under shifting on small hand-built interiors: Map builds a dungeon straight
 * from text rows and wraps it in a DungeonState, while other tests run a scripted Round and reach
 * ShifterManager members such as WouldTrap, Block, Encode and Decode through Harness.Call, Get and
 * Set. Cells are named by row and column; T finds the tile whose centre lies within one unit of a
 * cell centre, and C turns two adjacent cells into a connection index. Several steps run an engine
 * frame by hand, since destroyed objects only disappear after one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DunGen;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Shifter.Tests
{
    /// <summary>The rules the jobs rest on: routes, seals, which openings can shift, traps, cooldowns, messages.</summary>
    public class RuleTests
    {
        /// <summary>An interior built straight from map rows, scanned by DungeonState, away from any round.</summary>
        private sealed class Map : IDisposable
        {
            /// <summary>
            /// Map builds its dungeon around this origin and T converts cells to positions with the
            /// same one, so the two always agree.
            /// </summary>
            private static readonly Vector3 Origin = new Vector3(0f, -50f, 0f);
            public readonly Dungeon Dungeon;
            public readonly DungeonState S;

            public Map(params string[] rows)
            {
                Harness.Settings(null);
                Dungeon = DungeonBuilder.Build(rows, Origin);
                S = new DungeonState(Dungeon);
            }

            public Tile T(int row, int col)
            {
                Vector3 p = DungeonBuilder.CellCentre(row, col, Origin);
                // Single throws unless exactly one tile is that close, so naming a cell with no
                // room fails the test.
                return S.AllTiles.Single(t => Vector3.Distance(t.transform.position, p) < 1f);
            }

            public int C(int r1, int c1, int r2, int c2)
            {
                // The assertion fails the test when the two tiles are not joined.
                Assert.True(S.TryGetConnection(T(r1, c1), T(r2, c2), out int i));
                return i;
            }

            public bool ConnectorsShown(int conn)
            {
                DoorwayConnection c = S.Connections[conn];
                // True only when every connector object on both sides is active; a seal hides
                // them.
                return c.A.ConnectorSceneObjects.Concat(c.B.ConnectorSceneObjects).All(g => g.activeSelf);
            }

            public void Dispose()
            {
                // Destroy takes effect at the next frame, so one is run here.
                UnityEngine.Object.Destroy(Dungeon.gameObject);
                EngineLoop.RunFrame(0.01f);
            }
        }

        [Fact]
        public void RouteTo_FindsNearestTarget_WithinMaxRooms_NotThroughSeals()
        {
            // The rows give a 3 by 3 block of joined rooms plus a lone room at row 0, column 4
            // that nothing reaches.
            using (var m = new Map("CCC.C", "CCC..", "CCC.."))
            {
                var targets = new HashSet<Tile> { m.T(0, 2), m.T(2, 2) };
                // From (0,0) the nearest target (0,2) is two connections east, ahead of (2,2) at
                // four, and the route lists those connection indexes in order.
                Assert.Equal(new[] { m.C(0, 0, 0, 1), m.C(0, 1, 0, 2) }, m.S.RouteTo(m.T(0, 0), targets, 8));
                // A limit of 2 still allows the two-step route, while a limit of 1 finds nothing
                // and gives null.
                Assert.Equal(2, m.S.RouteTo(m.T(0, 0), targets, 2).Count);
                Assert.Null(m.S.RouteTo(m.T(0, 0), targets, 1));
                // Starting on a target gives an empty route rather than null; an unreachable
                // target or an empty target set gives null.
                Assert.Empty(m.S.RouteTo(m.T(0, 2), targets, 8));
                Assert.Null(m.S.RouteTo(m.T(0, 0), new HashSet<Tile> { m.T(0, 4) }, 8));
                Assert.Null(m.S.RouteTo(m.T(0, 0), new HashSet<Tile>(), 8));

                int sealedOne = m.C(0, 1, 0, 2);
                Assert.True(m.S.ApplySeal(sealedOne));
                // With (0,1)-(0,2) sealed, the way round takes four steps, such as (0,0) to (0,1),
                // (1,1), (1,2), then (0,2), so a limit of 3 finds nothing.
                var around = m.S.RouteTo(m.T(0, 0), new HashSet<Tile> { m.T(0, 2) }, 8);
                Assert.Equal(4, around.Count);
                Assert.DoesNotContain(sealedOne, around);
                Assert.Null(m.S.RouteTo(m.T(0, 0), new HashSet<Tile> { m.T(0, 2) }, 3));
            }
        }

        [Fact]
        public void Seals_ApplyOnce_HideConnectors_RemoveShowsThemBack_ApplySetKeepsExactlyTheSet()
        {
            using (var m = new Map("CCC", "CCC"))
            {
                // Opening a leads east and b south from (0,0); c leads east from (0,1).
                int a = m.C(0, 0, 0, 1), b = m.C(0, 0, 1, 0), c = m.C(0, 1, 0, 2);
                Assert.True(m.S.ApplySeal(a));
                // ApplySeal refuses an index already sealed and any index outside 0 to Count - 1.
                Assert.False(m.S.ApplySeal(a));
                Assert.False(m.S.ApplySeal(-1));
                Assert.False(m.S.ApplySeal(m.S.Connections.Count));
                Assert.False(m.ConnectorsShown(a));

                DungeonState.Seal seal = m.S.Sealed[a];
                GameObject barrier = seal.Spawned.Single(g => g.name == "ShifterBarrier");
                Assert.Equal(8, barrier.layer);
                Assert.Equal(new Vector3(3f, 3f, 0.35f), barrier.GetComponent<BoxCollider>().size);
                Doorway door = m.S.Connections[a].A;
                GameObject plug = seal.Spawned.First(g => g.name == "Blocker");
                // The plug must stand about 1.5 units above the doorway's position, within half a
                // unit.
                Assert.True(Vector3.Distance(door.transform.position + Vector3.up * 1.5f, plug.transform.position) < 0.5f);

                // Tile (0,0) has openings a and b: all sealed but b.
                Assert.True(m.S.AllSealed(m.T(0, 0), b));
                // With -1 no opening is excluded, and b is still open, so the answer is false.
                Assert.False(m.S.AllSealed(m.T(0, 0), -1));

                // ApplySet removes a, which is not in the set, and adds b and c; a's connectors
                // show again at once, but its barrier is gone only after the frame that follows.
                m.S.ApplySet(new[] { b, c });
                Assert.Equal(new[] { b, c }, m.S.Sealed.Keys.OrderBy(i => i));
                Assert.True(m.ConnectorsShown(a));
                EngineLoop.RunFrame(0.01f);
                Assert.True(barrier == null);

                // ClearAll removes every seal and shows the connectors again.
                m.S.ClearAll();
                Assert.Empty(m.S.Sealed);
                Assert.True(m.ConnectorsShown(b) && m.ConnectorsShown(c));
            }
        }

        [Fact]
        public void Sealable_CaveOpeningsNeedADonor_FacilitySideGivesItsBlocker()
        {
            // Both cave rooms are open on every side: no free cave doorway lends its plug.
            using (var m = new Map(".F.", "FCF", "FCF", ".F."))
            {
                // One opening joins the two cave rooms; the other leads from the upper cave room
                // to the facility cell above it.
                int inside = m.C(1, 1, 2, 1), exit = m.C(1, 1, 0, 1);
                Assert.DoesNotContain(inside, m.S.Sealable);
                // Each cave room touches three facility cells, so there are 6 cave exits in all.
                Assert.Equal(6, m.S.CaveExits.Count);
                Assert.Empty(m.S.CaveInternal);
                // The refused seal leaves the connectors shown.
                Assert.False(m.S.ApplySeal(inside));
                Assert.True(m.ConnectorsShown(inside));

                // A cave exit can be sealed because the facility side supplies its own blocker.
                Assert.True(m.S.ApplySeal(exit));
                GameObject blocker = m.S.Sealed[exit].Spawned.Single(g => g.name == "FacilityBlocker");
                EngineLoop.RunFrame(0.01f);
                Assert.Null(blocker.GetComponent<NetworkObject>());
            }
        }

        [Fact]
        public void WouldTrap_OnlyForTheLastOpeningOfAPlayersRoom()
        {
            // The player stands in the corner room (0,0), whose only openings lead east and south.
            using (var r = new Round(ShiftTests.Caves + "player Alice 0 0\nend 5\n", null))
            {
                r.RunTo(0.5f);
                int east = r.Conn(0, 0, 0, 1), south = r.Conn(0, 0, 1, 0), elsewhere = r.Conn(1, 1, 1, 2);
                Func<int, bool> wouldTrap = i => (bool)Harness.Call(Harness.Manager, "WouldTrap", i);
                // Sealing east makes south the room's last opening, so only then would sealing
                // south trap the player; an opening in another room does not count, and removing
                // the east seal restores the first answer.
                Assert.False(wouldTrap(south));
                r.State.ApplySeal(east);
                Assert.True(wouldTrap(south));
                Assert.False(wouldTrap(elsewhere));
                r.State.RemoveSeal(east);
                Assert.False(wouldTrap(south));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Closing_LeavesThePlayersLastWayOut_UnlessAllowFullTrap(bool allow)
        {
            // Alice stands in a corner room looking into its corner, with every opening queued.
            using (var r = new Round(ShiftTests.Caves + "player Alice 0 0\nat 0.2 turn 315\nat 0.5 key F7\nend 9\n", () =>
            {
                // AheadCount and MaxSealedAtOnce of 13 let every opening be queued and sealed, and
                // 20 changes per second lets the work finish well before the 3-second check.
                Plugin.DebugKeys.Value = true;
                Plugin.AllowFullTrap.Value = allow;
                Plugin.AheadCount.Value = 13;
                Plugin.MaxSealedAtOnce.Value = 13;
                Plugin.MaxChangesPerSecond.Value = 20f;
            }))
            {
                r.RunTo(3f);
                int east = r.Conn(0, 0, 0, 1), south = r.Conn(0, 0, 1, 0);
                // Without AllowFullTrap one of the room's two openings stays open; with it both
                // are sealed.
                Assert.Equal(allow ? 2 : 1, new[] { east, south }.Count(r.State.IsSealed));
            }
        }

        [Fact]
        public void CanChangeUnnoticed_NotWhileInViewOrCloserThanMinPlayerDistance()
        {
            using (var r = new Round(ShiftTests.Caves + "player Alice 2 1\nend 5\n", null))
            {
                r.RunTo(0.5f);
                Func<int, bool> unnoticed = i => (bool)Harness.Call(Harness.Manager, "CanChangeUnnoticed", i);
                // At the start the opening toward row 1 is in view and cannot change, while the
                // one toward row 3 and one behind a wall can.
                int ahead = r.Conn(2, 1, 1, 1), behind = r.Conn(2, 1, 3, 1), behindWall = r.Conn(1, 0, 1, 1);
                Assert.False(unnoticed(ahead));
                Assert.True(unnoticed(behind));
                Assert.True(unnoticed(behindWall));
                // Raising MinPlayerDistance to 6 makes the rear opening too close; back at 5, a
                // 180-degree turn and one frame swap which of the two openings is in view.
                Plugin.MinPlayerDistance.Value = 6f;
                Assert.False(unnoticed(behind));
                Plugin.MinPlayerDistance.Value = 5f;
                r.Session.LocalPlayer.Turn(180f);
                r.Session.RunFrame();
                Assert.True(unnoticed(ahead));
                Assert.False(unnoticed(behind));
            }
        }

        [Fact]
        public void HostTick_StopsAtMaxSealedAtOnce_AndDropsEverythingWhenTheShipLeaves()
        {
            using (var r = new Round(ShiftTests.Caves + "player Alice 2 1\nat 0.5 key F7\nend 9\n", () =>
            {
                Plugin.DebugKeys.Value = true;
                Plugin.MaxChangesPerSecond.Value = 4f;
                // A cap of 2 seals with 4 openings queued ahead means the cap, not the queue,
                // stops sealing.
                Plugin.MaxSealedAtOnce.Value = 2;
                Plugin.AheadCount.Value = 4;
            }))
            {
                // By 4 seconds the cap holds while openings are still queued.
                r.RunTo(4f);
                Assert.Equal(2, r.State.Sealed.Count);
                Assert.NotEmpty(r.Queued);
                // With shipIsLeaving set, every seal must be gone within 0.3 seconds.
                r.Session.StartOfRound.shipIsLeaving = true;
                r.RunTo(4.3f);
                Assert.Empty(r.State.Sealed);
            }
        }

        [Fact]
        public void Block_OnlyExtends_AndDropsAPendingSwapOfTheSameKindOnly()
        {
            Harness.Load();
            ShifterManager m = Harness.Manager;
            // Both block ends start at 0 so the checks below begin from a known state.
            Harness.Set(m, "loopBlockedUntil", 0f);
            Harness.Set(m, "farBlockedUntil", 0f);
            // false picks the loop timer, as loopBlockedUntil shows; the shorter 10-second block
            // does not cut the 100-second one, whose end stays at Time.time + 100 to two decimal
            // places.
            Harness.Call(m, "Block", false, 100f);
            Harness.Call(m, "Block", false, 10f);
            Assert.Equal(Time.time + 100f, Harness.Get<float>(m, "loopBlockedUntil"), 2);
            Assert.True((bool)Harness.Call(m, "Blocked", false));
            Assert.False((bool)Harness.Call(m, "Blocked", true));

            // With pendingFar set, blocking loops keeps the pending swap, while blocking far swaps
            // drops it.
            Harness.Set(m, "loopPending", true);
            Harness.Set(m, "pendingFar", true);
            Harness.Call(m, "Block", false, 5f);
            Assert.True(Harness.Get<bool>(m, "loopPending"));
            Harness.Call(m, "Block", true, 5f);
            Assert.False(Harness.Get<bool>(m, "loopPending"));
        }

        [Fact]
        public void Messages_EncodeDecodeRoundTrip_ShortBufferGivesPartialList()
        {
            Func<ICollection<int>, byte[]> encode = s => (byte[])Harness.Call(typeof(ShifterManager), "Encode", s);
            Func<byte[], List<int>> decode = b => (List<int>)Harness.Call(typeof(ShifterManager), "Decode", b);
            int[] set = { 3, 7, -1, 100000 };
            byte[] bytes = encode(set);
            // Four values give 20 bytes, 4 per value plus 4 more, and negative and large values
            // survive the round trip.
            Assert.Equal(20, bytes.Length);
            Assert.Equal(set, decode(bytes));
            Assert.Empty(decode(encode(new int[0])));
            // Cut to 15 bytes, 11 remain after the first 4, enough for two whole values (8 bytes)
            // but not a third, so only 3 and 7 come back.
            Assert.Equal(new[] { 3, 7 }, decode(bytes.Take(15).ToArray()));
            // A buffer of 3 bytes decodes to an empty list.
            Assert.Empty(decode(new byte[3]));
        }
    }
}
