/*
 * Runs two features on top of the generated interior. Each frame Update rebuilds a DungeonState
 * whenever the generator's current dungeon changes, then runs HostTick on the server, LoopTick on
 * every machine, and the debug keys. HostTick is the shift cycle: it tracks how long each player
 * spends in cave tiles and, after a chance roll, queues openings behind, ahead of and around that
 * player to seal. It seals them while unseen, holds for a timer and reopens them, broadcasting the
 * full sealed set to clients. LoopTick is the local swap: on crossing into a cave tile it may pick
 * another copy of the same room prefab and teleport the player there once the move cannot be seen.
 * Named messages carry the sealed set, per-player swap allowances and the swap cooldowns shared by
 * all players.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using GameNetcodeStuff;
using DunGen;
using HarmonyLib;
using Unity.Netcode;

namespace Shifter
{
    // Runs after the game's own scripts.
    [DefaultExecutionOrder(10000)]
    internal class ShifterManager : MonoBehaviour
    {
        /// <summary>
        /// Named-message channels for swap arming and the shared swap cooldowns; Update registers
        /// their handlers whenever the messaging manager instance changes.
        /// </summary>
        private const string MsgLoop = "albeRix.Shifter.Loop";
        private const string MsgSwapDone = "albeRix.Shifter.SwapDone";
        private const string MsgSwapCooldown = "albeRix.Shifter.SwapCooldown";

        // ------------------------------------------------------------- loops

        private float loopBlockedUntil;    // global: loops are blocked until this time
        private float farBlockedUntil;     // global: far swaps are blocked until this time
        private float myCaveTime;       // seconds standing in cave tiles (for SwapsOnlyDuringShifts)
        private int loopsArmed;         // loops allowed during this shift (host-chosen, sent to you)
        private DunGen.Tile myLastTile;      // local tile, never refreshed when your feet ray fails

        /// <summary>
        /// A planned swap waits here until the player is at least 1.5 m past the entry doorway and
        /// grounded. It is dropped if they leave the tile, if 8 seconds pass or if a block of its
        /// kind arrives. pendingFar tells which cooldown applies.
        /// </summary>
        private bool loopPending;
        private bool pendingFar;
        private float pendingSince;
        private DunGen.Tile pendingInto;
        /// <summary>
        /// Overwritten for each candidate tried at execution time, because MapToTarget,
        /// GeometryMatches, SwapWouldBeInvisible and DoSwap all read it.
        /// </summary>
        private DunGen.Tile pendingTarget;
        private DunGen.Doorway pendingEntry;
        private DunGen.Doorway pendingTargetEntry;
        /// <summary>
        /// Per-player pause set by DoSwap, 2 s in debug mode and 8 s otherwise. It is separate from
        /// the global per-kind blocks.
        /// </summary>
        private float loopCooldownUntil;

        // Post-swap safety: right after a swap, falling away from the new spot puts you
        // back where you were.
        private float guardUntil;
        private Vector3 guardOrigin;
        private Vector3 guardDest;
        private float guardOriginYaw;
        /// <summary>
        /// The room a loop leads back into; it is null for a far swap and is only used in the chat
        /// and log lines after the swap.
        /// </summary>
        private DunGen.Tile pendingLoopRoom;
        /// <summary>
        /// Ranked list from LoopCandidates (up to 6) or FarCandidates (up to 8), tried in order
        /// when the swap fires.
        /// </summary>
        private List<KeyValuePair<DunGen.Tile, DunGen.Doorway>> pendingCandidates = new List<KeyValuePair<DunGen.Tile, DunGen.Doorway>>();
        /// <summary>
        /// Time of the last logged rejection; NoteReject uses it to log at most one line per
        /// second.
        /// </summary>
        private float lastRejectNote;

        // ------------------------------------------------------------ shifter

        private const string MsgState = "albeRix.Shifter.State";
        private const string MsgRequest = "albeRix.Shifter.Request";

        /// <summary>
        /// Null whenever there is no finished interior; Update replaces it when the generator's
        /// current dungeon is a different object.
        /// </summary>
        private DungeonState state;
        /// <summary>
        /// Compared by reference so the handlers are registered again after a new network session
        /// creates a new messaging manager.
        /// </summary>
        private CustomMessagingManager registeredOn;
        private List<int> pendingRemoteSet;     // set received before we finished scanning

        /// <summary>
        /// Idle, then Closing while the queue is being sealed, then Holding once it is empty and
        /// until eventEnd, then Opening until nothing is sealed, then Idle again via EndEvent. A
        /// re-plan that adds openings sends Holding back to Closing.
        /// </summary>
        private enum Phase { Idle, Closing, Holding, Opening }

        /// <summary>
        /// Host-side record per player. CaveTime rises 0.25 per host tick on a cave tile and drops
        /// 0.5 per tick elsewhere. LastReported is the last 30-second bucket announced in chat.
        /// NextRollAt delays a new roll after a failed one.
        /// </summary>
        private class Track
        {
            public float CaveTime;
            public float NextRollAt;
            public int LastReported;
            public DunGen.Tile LastTile;
            /// <summary>
            /// Kept without duplicates, newest last, at most 12 entries; HostTick moves a repeated
            /// crossing to the end.
            /// </summary>
            public readonly List<int> Crumbs = new List<int>();   // connection ids walked through
        }

        /// <summary>
        /// Host only; rebuilt every HostTick, and players no longer alive and inside are removed.
        /// </summary>
        private readonly Dictionary<PlayerControllerB, Track> tracks = new Dictionary<PlayerControllerB, Track>();
        /// <summary>
        /// Connection indices waiting to be sealed; the seal loop walks from the end, so the last
        /// entry is tried first.
        /// </summary>
        private readonly List<int> pendingSeal = new List<int>();
        private readonly HashSet<int> herdRoute = new HashSet<int>();   // toward the enemies: never seal
        private readonly HashSet<int> herdSides = new HashSet<int>();   // branches off the path there: seal these first
        private Phase phase = Phase.Idle;
        /// <summary>
        /// All Time.time timestamps: eventEnd ends the sealing phases, forceOpenAt stops waiting
        /// for an unseen moment, cooldownUntil gates the next shift, nextTick spaces host ticks
        /// 0.25 s apart.
        /// </summary>
        private float eventEnd, forceOpenAt, cooldownUntil, nextTick;
        /// <summary>
        /// Token bucket for seals and reopens. Each tick adds MaxChangesPerSecond × 0.25, capped at
        /// max(1, rate); each change costs 1. At a rate of 2 that is +0.5 per tick with a cap of 2,
        /// so at most one change every other tick.
        /// </summary>
        private float changeBudget;
        private float nextAheadPlan;
        private PlayerControllerB eventPlayer;
        /// <summary>
        /// Zero means the next shift may be a tease; Teardown and ResetHost set it back to zero for
        /// a new interior.
        /// </summary>
        private int shiftsThisRound;
        private bool currentIsTease;

        /// <summary>
        /// Handle to the player's targetYRot field, written alongside the transform yaw on a swap
        /// and on a restore; both writes are skipped when the handle is null.
        /// </summary>
        private static readonly FieldInfo TargetYRot =
            AccessTools.Field(typeof(PlayerControllerB), "targetYRot");

        /// <summary>
        /// Tile name for chat with "(Clone)" removed; "?" for a null tile.
        /// </summary>
        private static string Short(DunGen.Tile t) { return t != null ? t.name.Replace("(Clone)", string.Empty).Trim() : "?"; }

        // ------------------------------------------------------- loop messages

        private void ArmLoops(int count)
        {
            // Host only. It sends each controlled player the number of swaps allowed this shift.
            // With a positive count only alive players inside whose tracked tile is a cave are
            // armed. A count of zero, sent by EndEvent, reaches every controlled player so that
            // all of them are disarmed. The host's own player is set directly instead of through a
            // message.
            if (!Plugin.SwapsOnlyDuringShifts.Value) return;   // swaps run all round: nothing to arm
            // With loops disabled, arming is skipped, but disarming with zero still goes through.
            if (!Plugin.LoopEnabled.Value && count > 0) return;
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return;
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || !p.isPlayerControlled) continue;
                int n = count;
                if (n > 0)
                {
                    // Only players alive and already in the cave get loops armed.
                    Track pt;
                    if (p.isPlayerDead || !p.isInsideFactory || !tracks.TryGetValue(p, out pt) || !state.IsCave(pt.LastTile))
                        continue;
                }
                if (p == StartOfRound.Instance.localPlayerController)
                {
                    SetArmed(n);
                }
                else
                {
                    // The payload is the four bytes of BitConverter.GetBytes(n); OnLoopMessage
                    // reads them back with ToInt32 at offset 0.
                    using (FastBufferWriter w = new FastBufferWriter(8, Unity.Collections.Allocator.Temp))
                    {
                        w.WriteBytesSafe(BitConverter.GetBytes(n));
                        nm.CustomMessagingManager.SendNamedMessage(MsgLoop, p.actualClientId, w, NetworkDelivery.Reliable);
                    }
                }
                if (n > 0) Plugin.Chat("Room swaps armed for " + p.playerUsername + " (" + n + ").");
            }
        }

        /// <summary>
        /// Each swap kind has its own global cooldown setting.
        /// </summary>
        private static float CooldownFor(bool far)
        {
            return far ? Plugin.FarSwapGlobalCooldown.Value : Plugin.LoopGlobalCooldown.Value;
        }

        /// <summary>
        /// Compared against this machine's Time.time; blocks received over the network are stored
        /// as local now plus seconds.
        /// </summary>
        private bool Blocked(bool far) { return Time.time < (far ? farBlockedUntil : loopBlockedUntil); }

        private void Block(bool far, float seconds)
        {
            // A block only ever extends. If the block runs to 100 and Block(false, 5) comes at 90,
            // the result 95 is lower, so the block still ends at 100.
            float until = Time.time + seconds;
            if (far) { if (until > farBlockedUntil) farBlockedUntil = until; }
            else { if (until > loopBlockedUntil) loopBlockedUntil = until; }
            // A pending swap of the same kind is dropped so it cannot fire inside the new block.
            if (loopPending && pendingFar == far) loopPending = false;
        }

        // A swap blocks swaps of the same kind for everyone.
        private void StartGlobalSwapCooldown(bool far)
        {
            // The swapping machine blocks itself at once. A host then broadcasts the block to
            // everyone; a client sends a one-byte kind flag to the host, which blocks and
            // rebroadcasts it through OnSwapDoneMessage. That rebroadcast also reaches the
            // original sender, which has no effect because Block only extends.
            float secs = CooldownFor(far);
            Block(far, secs);
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null) return;
            if (nm.IsServer) BroadcastSwapCooldown(far, secs);
            else using (FastBufferWriter w = new FastBufferWriter(4, Unity.Collections.Allocator.Temp))
            {
                byte[] b = new byte[] { far ? (byte)1 : (byte)0 };
                w.WriteBytesSafe(b);
                nm.CustomMessagingManager.SendNamedMessage(MsgSwapDone, NetworkManager.ServerClientId, w, NetworkDelivery.Reliable);
            }
        }

        private void BroadcastSwapCooldown(bool far, float seconds)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return;
            // The host is left out because it has already applied the block locally.
            List<ulong> targets = new List<ulong>();
            foreach (ulong id in nm.ConnectedClientsIds) if (id != NetworkManager.ServerClientId) targets.Add(id);
            if (targets.Count == 0) return;
            using (FastBufferWriter w = new FastBufferWriter(8, Unity.Collections.Allocator.Temp))
            {
                // Layout: byte 0 is the kind flag (1 means far), bytes 1 to 4 hold the float
                // seconds; OnSwapCooldownMessage ignores anything shorter than 5 bytes.
                byte[] b = new byte[5];
                b[0] = far ? (byte)1 : (byte)0;
                Buffer.BlockCopy(BitConverter.GetBytes(seconds), 0, b, 1, 4);
                w.WriteBytesSafe(b);
                nm.CustomMessagingManager.SendNamedMessage(MsgSwapCooldown, targets, w, NetworkDelivery.Reliable);
            }
        }

        private void OnSwapDoneMessage(ulong sender, FastBufferReader reader)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return;
            // Reads whatever bytes remain; an empty payload counts as a loop, since far stays
            // false.
            int len = reader.Length - reader.Position;
            bool far = false;
            if (len >= 1)
            {
                byte[] b = new byte[len];
                reader.ReadBytesSafe(ref b, len);
                far = b[0] == 1;
            }
            // The host uses its own configured cooldown rather than any value from the sender.
            float secs = CooldownFor(far);
            Block(far, secs);
            BroadcastSwapCooldown(far, secs);
            Plugin.Chat("A player was " + (far ? "far-swapped" : "looped") + ". No " + (far ? "far swaps" : "loops") + " for anyone for " + secs.ToString("0") + "s.");
        }

        private void OnSwapCooldownMessage(ulong sender, FastBufferReader reader)
        {
            // Cooldowns are accepted only from the server.
            if (sender != NetworkManager.ServerClientId) return;
            int len = reader.Length - reader.Position;
            if (len < 5) return;
            byte[] b = new byte[len];
            reader.ReadBytesSafe(ref b, len);
            // Seconds are applied from the local now, so different clocks on the two machines do
            // not matter.
            Block(b[0] == 1, BitConverter.ToSingle(b, 1));
        }

        private void OnLoopMessage(ulong sender, FastBufferReader reader)
        {
            // Arming is accepted only from the server, and payloads shorter than an int are
            // ignored.
            if (sender != NetworkManager.ServerClientId) return;
            int len = reader.Length - reader.Position;
            if (len < 4) return;
            byte[] b = new byte[len];
            reader.ReadBytesSafe(ref b, len);
            SetArmed(BitConverter.ToInt32(b, 0));
        }

        private void SetArmed(int n)
        {
            // Negative counts clamp to zero, and reaching zero also cancels any pending swap.
            loopsArmed = Mathf.Max(0, n);
            if (loopsArmed == 0) loopPending = false;
        }

        // ------------------------------------------------------- loop watcher

        // Sanity net for the swap: if damping/slope physics shoves you down, put you back
        // where you were. Uses a short grace window instead of waiting for the floor ray
        // to find ground again, so a thin collider can't hide.
        private void SwapGuardTick()
        {
            // DoSwap sets guardUntil to now + 3 s; setting it to zero switches the check off.
            if (Time.time > guardUntil) return;
            PlayerControllerB me = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
            if (me == null || me.isPlayerDead) { guardUntil = 0f; return; }
            float drop = me.transform.position.y - guardDest.y;
            // The grace window is the first 0.5 s after the swap (3 − 2.5). Inside it, being
            // airborne more than 0.9 m below the destination triggers a restore; after it, only a
            // drop of over 6 m does. Airborne and 1 m down at 0.3 s triggers; 1 m down at 2 s does
            // not.
            bool graceWindow = Time.time < (guardUntil - 2.5f);
            bool inAir = me.thisController != null && !me.thisController.isGrounded;

            if ((graceWindow && inAir && drop < -0.9f) || drop < -6f)
            {
                // Cleared first, so the restore happens only once per swap.
                guardUntil = 0f;
                Plugin.Log.LogError("Swap safety net: player fell out of the level after a swap, putting them back.");
                Plugin.Chat("Swap safety net triggered - put you back.");
                CharacterController cc = me.thisController;
                // The CharacterController is disabled around the direct transform write so that it
                // cannot override the new position. It is enabled again afterwards, and
                // SyncTransforms pushes the move to physics before any further queries.
                if (cc != null) cc.enabled = false;
                me.transform.position = guardOrigin;
                me.transform.localEulerAngles = new Vector3(0f, guardOriginYaw, 0f);
                if (TargetYRot != null) TargetYRot.SetValue(me, guardOriginYaw);
                me.serverPlayerPosition = guardOrigin;
                if (cc != null) cc.enabled = true;
                me.teleportedLastFrame = true;
                me.ResetFallGravity();
                Physics.SyncTransforms();
            }
        }

        private void LoopTick()
        {
            // The guard runs before every early return below, so a recent swap stays covered even
            // after swaps are switched off.
            SwapGuardTick();

            bool onlyLoops = Plugin.OnlyLoops.Value;
            bool onlyFar = Plugin.OnlyFarSwaps.Value;
            // Either debug option bypasses the enable flag, arming, the chances and the minimum
            // cave time.
            bool debug = onlyLoops || onlyFar;
            bool shiftsOnly = Plugin.SwapsOnlyDuringShifts.Value;

            if (state == null || (!debug && (!Plugin.LoopEnabled.Value || (shiftsOnly && loopsArmed <= 0))))
            {
                loopPending = false;
                return;
            }

            PlayerControllerB me = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
            // Any of these states also cancels a pending swap, so it cannot fire after a ladder or
            // an animation.
            if (me == null || me.isPlayerDead || !me.isInsideFactory || me.inSpecialInteractAnimation || me.isClimbingLadder)
            {
                loopPending = false;
                return;
            }
            Vector3 pos = me.transform.position;

            // Track progress. When the feet ray misses (seams, props) keep the last known
            // cave tile instead of blanking it, otherwise a swap while the ray is out would
            // count as not having stood on a cave tile long enough.
            DunGen.Tile now = state.FindTile(pos + Vector3.up * 0.5f, myLastTile);
            // Cave time rises 1 per second on a cave tile and falls 2 per second elsewhere, never
            // below zero. Ten seconds in the cave followed by three in the facility leaves 4.
            if (state.IsCave(now)) myCaveTime += Time.deltaTime;
            else myCaveTime = Mathf.Max(0f, myCaveTime - Time.deltaTime * 2f);

            bool inCave = debug || myCaveTime >= Plugin.SwapMinCaveSeconds.Value;

            if (loopPending)
            {
                // Leaving the entry tile, 8 seconds of waiting or a fresh block of this kind ends
                // the pending swap.
                if (now != pendingInto || Time.time - pendingSince > 8f || Blocked(pendingFar))
                {
                    loopPending = false;
                }
                else if (DepthInside(pendingInto, pendingEntry, pos) >= 1.5f
                         && me.thisController != null && me.thisController.isGrounded)
                {
                    // Two passes over the candidates. The first needs the mapped spot to be an
                    // exact copy; the second runs only when SwapMaxNudge is positive and lets the
                    // player be moved to the nearest standable spot within that radius. The first
                    // candidate that passes its pass's check and SwapWouldBeInvisible is used.
                    bool executed = false;
                    for (int pass = 0; pass < 2 && !executed; pass++)
                    {
                        if (pass == 1 && Plugin.SwapMaxNudge.Value <= 0f) break;
                        foreach (KeyValuePair<DunGen.Tile, DunGen.Doorway> cand in pendingCandidates)
                        {
                            // Skips candidates whose matching opening was sealed by a host shift
                            // after planning.
                            if (cand.Key == null || state.IsSealed(ConnOf(cand.Value))) continue;
                            pendingTarget = cand.Key;
                            pendingTargetEntry = cand.Value;

                            string why;
                            // The current position is used rather than pos from the start of the
                            // frame, and this mapped spot is the base for both passes.
                            Vector3 exact = MapToTarget(me.transform.position);
                            Vector3 dest;
                            if (pass == 0)
                            {
                                // No-nudge pass: the mapped spot has to be an almost exact copy.
                                if (!GeometryMatches(me, out why)) { NoteReject(why); continue; }
                                if (!SpotIsSafe(me, exact, pendingTarget, out why)) { NoteReject(why); continue; }
                                dest = exact;
                            }
                            else
                            {
                                // Nudge pass: closest copy where there's room to stand and
                                // nothing blocks the move (stairs, cliff edges, fallen
                                // props, seam rocks).
                                if (!FindStandableNear(me, exact, pendingTarget, out dest))
                                {
                                    NoteReject("no standable spot nearby");
                                    continue;
                                }
                            }

                            // The nudge offset is passed on so the view checks use where the eyes
                            // and feet will really land.
                            if (!SwapWouldBeInvisible(me, dest - exact)) continue;
                            // Cleared before DoSwap, so a swap cancelled by DoSwap's last checks
                            // is not retried; the pending window ends either way.
                            loopPending = false;
                            DoSwap(me, dest);
                            executed = true;
                            break;
                        }
                    }
                }
            }
            else if (now != null && myLastTile != null && now != myLastTile
                     && Time.time >= loopCooldownUntil && inCave
                     && (!Blocked(false) || !Blocked(true)))
            {
                // A swap is only planned at the moment the player crosses into a new tile, past
                // the per-player pause, with enough cave time and at least one kind unblocked.
                // Both tiles must be caves joined by a connection that is not sealed.
                int loopIdx;
                if (state.IsCave(now) && state.IsCave(myLastTile) && state.TryGetConnection(myLastTile, now, out loopIdx)
                    && !state.IsSealed(loopIdx))
                {
                    bool doFar, doLoop;
                    if (debug)
                    {
                        // Debug: only-loops is a pure loop test. ignore far chance.
                        doFar = onlyFar && (!onlyLoops || UnityEngine.Random.value < 0.5f);
                        doLoop = !doFar;
                    }
                    else
                    {
                        // One roll decides both. With far 0.1 and loop 0.25, a roll of 0.05 is
                        // far, 0.2 is a loop and 0.4 is nothing. A blocked kind gets zero width.
                        float roll = UnityEngine.Random.value;
                        float farC = Blocked(true) ? 0f : Plugin.FarSwapChance.Value;
                        float loopC = Blocked(false) ? 0f : Plugin.LoopChance.Value;
                        doFar = roll < farC;
                        doLoop = !doFar && roll < farC + loopC;
                    }

                    // This matters in debug mode, where chances are not zeroed by blocks.
                    if (doFar && Blocked(true) || doLoop && Blocked(false)) { doFar = false; doLoop = false; }

                    if (doFar || doLoop)
                    {
                        DunGen.DoorwayConnection conn = state.Connections[loopIdx];
                        // entry is the doorway on the tile being entered, which is the one
                        // DepthInside measures from.
                        DunGen.Doorway entry = conn.A.Tile == now ? conn.A : conn.B;

                        List<KeyValuePair<DunGen.Tile, DunGen.Doorway>> candidates = doFar
                            ? FarCandidates(now, entry, myLastTile)
                            : LoopCandidates(now, entry, myLastTile);

                        // The first candidate only decides whether anything was found and fills
                        // the pending fields; execution tries the whole list again.
                        DunGen.Tile target = candidates.Count > 0 ? candidates[0].Key : null;
                        DunGen.Doorway twin = candidates.Count > 0 ? candidates[0].Value : null;
                        if (target != null)
                        {
                            pendingCandidates = candidates;
                            lastRejectNote = 0f;
                            // Arm a short window; we swap as soon as you're inside the copy.
                            loopPending = true;
                            pendingFar = doFar;
                            pendingLoopRoom = doFar ? null : myLastTile;
                            pendingSince = Time.time;
                            pendingInto = now;
                            pendingEntry = entry;
                            pendingTarget = target;
                            pendingTargetEntry = twin;
                        }
                        else
                        {
                            Plugin.Verbose("Swap: no seamless copy of " + now.name + " right now.");
                            if (debug)
                                Plugin.Chat(doFar
                                    ? "No far copy of " + Short(now) + " that matches."
                                    : "No loop back into " + Short(myLastTile) + " from this " + Short(now) + ".");
                        }
                    }
                }
            }

            // Kept when FindTile returns null, so a ray that misses on a seam does not count as a
            // crossing on the next hit.
            if (now != null) myLastTile = now;
        }

        private int ConnOf(DunGen.Doorway d)
        {
            // Returns -1 when the doorway is unconnected or the connection is not in DungeonState.
            if (d == null || d.ConnectedDoorway == null) return -1;
            int c;
            return state.TryGetConnection(d.Tile, d.ConnectedDoorway.Tile, out c) ? c : -1;
        }

        private static GameObject PrefabOf(DunGen.Tile t)
        {
            // Any exception reading the prefab gives null, and a null prefab never matches, so
            // that tile is never a candidate.
            try { return t != null ? t.Prefab : null; }
            catch { return null; }
        }

        // One opening "differs" when the two rooms do not open up the same way: openness
        // flipped, or a different kind of room behind that wall.
        private bool SlotDiffers(DunGen.Doorway da, DunGen.Doorway db)
        {
            // An opening counts as open when it is connected and its connection is not sealed.
            bool oa = da != null && da.ConnectedDoorway != null && !state.IsSealed(ConnOf(da));
            bool ob = db != null && db.ConnectedDoorway != null && !state.IsSealed(ConnOf(db));
            if (oa != ob) return true;
            // Two closed openings count as the same, whatever lies behind them.
            if (!oa) return false;
            return !SameNeighbour(da, db);
        }

        private int CountDiffs(DunGen.Tile a, DunGen.Tile b)
        {
            // Doorways are compared by index; every caller passes tiles with the same doorway
            // count.
            int n = 0;
            for (int i = 0; i < a.AllDoorways.Count && i < b.AllDoorways.Count; i++)
                if (SlotDiffers(a.AllDoorways[i], b.AllDoorways[i])) n++;
            return n;
        }

        // Two copies of a room are only interchangeable if, against every wall, the same
        // doorway of the same kind of room is connected.
        private static bool SameNeighbour(DunGen.Doorway da, DunGen.Doorway db)
        {
            // A null doorway equals only another null doorway.
            if (da == null || db == null) return da == db;
            DunGen.Doorway pa = da.ConnectedDoorway, pb = db.ConnectedDoorway;
            if (pa == null || pb == null) return pa == pb;
            // The neighbours must share a known prefab and be joined through the same doorway
            // index of that prefab.
            if (PrefabOf(pa.Tile) != PrefabOf(pb.Tile) || PrefabOf(pa.Tile) == null) return false;
            return pa.Tile.AllDoorways.IndexOf(pa) == pb.Tile.AllDoorways.IndexOf(pb);
        }

        // Another copy of the room you are entering, open on the same wall, with another
        // opening that leads back into the room you came from: keep walking and you are
        // back where you were.
        private DunGen.Tile FindSameRoomLoop(DunGen.Tile into, DunGen.Doorway entry, DunGen.Tile from, out DunGen.Doorway twinEntry)
        {
            // Only LogSwapStats uses this; LoopTick builds its list with LoopCandidates, which
            // applies the same filters.
            twinEntry = null;
            GameObject pf = PrefabOf(into);
            // slot is -1 when entry is not one of into's doorways, and that returns no loop.
            int slot = into.AllDoorways.IndexOf(entry);
            if (pf == null || slot < 0) return null;
            // With LoopCorridorsOnly, only pieces with exactly two connected openings loop.
            if (Plugin.LoopCorridorsOnly.Value && CountConnected(into) != 2) return null;

            // Fewest openings that differ from ours wins.
            int best = int.MaxValue;
            List<KeyValuePair<DunGen.Tile, DunGen.Doorway>> found = new List<KeyValuePair<DunGen.Tile, DunGen.Doorway>>();
            foreach (DunGen.Tile t in state.CaveTiles)
            {
                if (t == null || t == into || t == from || PrefabOf(t) != pf) continue;
                // The copy must have the same doorway count, so slot indices line up across both
                // tiles.
                if (slot >= t.AllDoorways.Count || t.AllDoorways.Count != into.AllDoorways.Count) continue;
                DunGen.Doorway d = t.AllDoorways[slot];
                if (d == null || d.ConnectedDoorway == null || state.IsSealed(ConnOf(d))) continue;

                // Some other opening of the copy must lead into the very tile instance the player
                // came from, and that opening must not be sealed; this is what closes the loop.
                bool backOpen = false;
                for (int j = 0; j < t.AllDoorways.Count; j++)
                {
                    if (j == slot) continue;
                    DunGen.Doorway b = t.AllDoorways[j];
                    if (b != null && b.ConnectedDoorway != null && b.ConnectedDoorway.Tile == from && !state.IsSealed(ConnOf(b))) { backOpen = true; break; }
                }
                if (!backOpen) continue;
                int diffs = CountDiffs(into, t);
                // Ties are collected and one is picked at random among those with the fewest
                // differing openings.
                if (diffs < best) { best = diffs; found.Clear(); }
                if (diffs == best) found.Add(new KeyValuePair<DunGen.Tile, DunGen.Doorway>(t, d));
            }
            if (found.Count == 0) return null;
            KeyValuePair<DunGen.Tile, DunGen.Doorway> pick = found[UnityEngine.Random.Range(0, found.Count)];
            twinEntry = pick.Value;
            return pick.Key;
        }

        // Logs and chats one line for the interior: how many cave crossings could loop
        // right now, and how many could far-swap.
        internal void LogSwapStats()
        {
            // Every connection is counted twice, once per walking direction, so total is twice the
            // number of cave-to-cave connections.
            int total = 0, loops = 0, far = 0;
            foreach (DunGen.DoorwayConnection c in state.Connections)
            {
                if (c == null || c.A == null || c.B == null) continue;
                for (int s = 0; s < 2; s++)
                {
                    // Pass 0 enters B's tile from A's, and pass 1 enters A's tile from B's.
                    DunGen.Doorway d = s == 0 ? c.B : c.A;
                    DunGen.Tile from = s == 0 ? c.A.Tile : c.B.Tile;
                    // d is the doorway on the tile being entered.
                    DunGen.Tile into = d.Tile;
                    if (!state.IsCave(into) || !state.IsCave(from)) continue;
                    total++;
                    DunGen.Doorway twinEntry;
                    if (FindSameRoomLoop(into, d, from, out twinEntry) != null) loops++;
                    if (FindFarTwin(into, d, from, out twinEntry) != null) far++;
                }
            }

            string line = "Swap spots in this interior: " + loops + " of " + total
                          + " cave crossings can loop, " + far + " can far-swap.";
            Plugin.Log.LogInfo(line);
            Plugin.Chat(line);
        }

        private void NoteReject(string why)
        {
            // At most one rejection line per second, since rejections can repeat every frame
            // during a pending window.
            if (Time.time - lastRejectNote < 1f) return;
            lastRejectNote = Time.time;
            Plugin.Verbose("Swap candidate rejected: " + why);
        }

        private List<KeyValuePair<DunGen.Tile, DunGen.Doorway>> LoopCandidates(DunGen.Tile into, DunGen.Doorway entry, DunGen.Tile from)
        {
            // The entries are keyed by their number of differing openings, sorted ascending and
            // cut to 6; List.Sort is not stable, so equal counts come back in no set order.
            List<KeyValuePair<int, KeyValuePair<DunGen.Tile, DunGen.Doorway>>> ranked =
                new List<KeyValuePair<int, KeyValuePair<DunGen.Tile, DunGen.Doorway>>>();
            GameObject pf = PrefabOf(into);
            int slot = into.AllDoorways.IndexOf(entry);
            List<KeyValuePair<DunGen.Tile, DunGen.Doorway>> none = new List<KeyValuePair<DunGen.Tile, DunGen.Doorway>>();
            if (pf == null || slot < 0) return none;
            // This is the same filter set as FindSameRoomLoop, which keeps the stats line and the
            // live swaps in agreement.
            if (Plugin.LoopCorridorsOnly.Value && CountConnected(into) != 2) return none;
            foreach (DunGen.Tile t in state.CaveTiles)
            {
                if (t == null || t == into || t == from || PrefabOf(t) != pf) continue;
                if (slot >= t.AllDoorways.Count || t.AllDoorways.Count != into.AllDoorways.Count) continue;
                DunGen.Doorway d = t.AllDoorways[slot];
                if (d == null || d.ConnectedDoorway == null || state.IsSealed(ConnOf(d))) continue;
                bool backOpen = false;
                for (int j = 0; j < t.AllDoorways.Count; j++)
                {
                    if (j == slot) continue;
                    DunGen.Doorway b = t.AllDoorways[j];
                    if (b != null && b.ConnectedDoorway != null && b.ConnectedDoorway.Tile == from && !state.IsSealed(ConnOf(b))) { backOpen = true; break; }
                }
                if (!backOpen) continue;
                ranked.Add(new KeyValuePair<int, KeyValuePair<DunGen.Tile, DunGen.Doorway>>(CountDiffs(into, t),
                    new KeyValuePair<DunGen.Tile, DunGen.Doorway>(t, d)));
            }
            ranked.Sort(delegate(KeyValuePair<int, KeyValuePair<DunGen.Tile, DunGen.Doorway>> x, KeyValuePair<int, KeyValuePair<DunGen.Tile, DunGen.Doorway>> y) { return x.Key.CompareTo(y.Key); });
            List<KeyValuePair<DunGen.Tile, DunGen.Doorway>> result = new List<KeyValuePair<DunGen.Tile, DunGen.Doorway>>();
            foreach (KeyValuePair<int, KeyValuePair<DunGen.Tile, DunGen.Doorway>> r in ranked)
            {
                // At most six loop candidates are kept for the execution passes.
                if (result.Count >= 6) break;
                result.Add(r.Value);
            }
            return result;
        }

        private List<KeyValuePair<DunGen.Tile, DunGen.Doorway>> FarCandidates(DunGen.Tile into, DunGen.Doorway entry, DunGen.Tile from)
        {
            // An empty list means no far swap is possible.
            List<KeyValuePair<DunGen.Tile, DunGen.Doorway>> result = new List<KeyValuePair<DunGen.Tile, DunGen.Doorway>>();
            GameObject pf = PrefabOf(into);
            int slot = into.AllDoorways.IndexOf(entry);
            if (pf == null || slot < 0) return result;

            // Rooms away from the tile being entered; tiles missing from this map are skipped.
            Dictionary<DunGen.Tile, int> dist = state.TileDistances(into);
            List<KeyValuePair<float, KeyValuePair<DunGen.Tile, DunGen.Doorway>>> ranked =
                new List<KeyValuePair<float, KeyValuePair<DunGen.Tile, DunGen.Doorway>>>();
            foreach (DunGen.Tile t in state.CaveTiles)
            {
                if (t == null || t == into || t == from || PrefabOf(t) != pf) continue;
                if (slot >= t.AllDoorways.Count || t.AllDoorways.Count != into.AllDoorways.Count) continue;

                DunGen.Doorway d = t.AllDoorways[slot];
                if (d == null || d.ConnectedDoorway == null || state.IsSealed(ConnOf(d))) continue;
                // With LoopRequireMatchingBehind, the room behind the copy's matching opening must
                // also be the same kind joined the same way.
                if (Plugin.LoopRequireMatchingBehind.Value && !SameNeighbour(entry, d)) continue;

                int dd;
                if (!dist.TryGetValue(t, out dd) || dd < Plugin.FarSwapMinRooms.Value) continue;

                // Prefer the layout most like the one you left so the swap goes unnoticed;
                // a random tiebreak keeps it from always picking the first candidate.
                float score = CountDiffs(into, t) + UnityEngine.Random.value * 0.9f;
                ranked.Add(new KeyValuePair<float, KeyValuePair<DunGen.Tile, DunGen.Doorway>>(score, new KeyValuePair<DunGen.Tile, DunGen.Doorway>(t, d)));
            }
            ranked.Sort(delegate(KeyValuePair<float, KeyValuePair<DunGen.Tile, DunGen.Doorway>> x, KeyValuePair<float, KeyValuePair<DunGen.Tile, DunGen.Doorway>> y) { return x.Key.CompareTo(y.Key); });
            foreach (KeyValuePair<float, KeyValuePair<DunGen.Tile, DunGen.Doorway>> r in ranked)
            {
                // At most eight far candidates are kept.
                if (result.Count >= 8) break;
                result.Add(r.Value);
            }
            return result;
        }

        private Vector3 MapToTarget(Vector3 p)
        {
            // A point's position in the entered tile's local frame is replayed in the target
            // tile's frame. Because both are the same prefab, a point 2 m along the entered tile's
            // local x lands 2 m along the target's local x.
            return pendingTarget.transform.TransformPoint(pendingInto.transform.InverseTransformPoint(p));
        }

        // How much the floor distances may differ at the mapped spot.
        private const float GeomTol = 0.12f;

        // Walls, floor and ceiling must be essentially identical at the exact mapped spot,
        // not just "close by"; exactness is what keeps the swap unnoticeable.
        private bool GeometryMatches(PlayerControllerB me, out string why)
        {
            // why stays null on success and names the first failed check otherwise.
            why = null;
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            Transform ti = pendingInto.transform;
            Transform tt = pendingTarget.transform;
            // This is the rotation from the entered tile to the target; it turns world-space
            // offsets and directions measured at the player into the matching ones at the copy.
            Quaternion qRel = tt.rotation * Quaternion.Inverse(ti.rotation);

            Vector3 a = me.transform.position;
            Vector3 b = MapToTarget(a);

            // Nine floor probes in the entered tile's frame: the centre, four at 0.6 m along the
            // axes, and four diagonals at 1.2 m on each axis.
            Vector3[] floorOffsets = new Vector3[]
            {
                Vector3.zero, new Vector3(0.6f, 0, 0), new Vector3(-0.6f, 0, 0),
                new Vector3(0, 0, 0.6f), new Vector3(0, 0, -0.6f),
                new Vector3(1.2f, 0, 1.2f), new Vector3(-1.2f, 0, 1.2f),
                new Vector3(1.2f, 0, -1.2f), new Vector3(-1.2f, 0, -1.2f)
            };
            foreach (Vector3 off in floorOffsets)
            {
                Vector3 worldOff = ti.TransformDirection(off);
                // Each probe is cast 6 m down from 1 m up, and the two distances must agree within
                // GeomTol.
                if (!SameRay(a + worldOff + Vector3.up * 1f, Vector3.down, b + qRel * worldOff + Vector3.up * 1f, Vector3.down, 6f, mask, GeomTol))
                { why = "different floor"; return false; }
            }
            // The ceiling is checked straight up with a looser 0.25 m tolerance.
            if (!SameRay(a + Vector3.up * 1f, Vector3.up, b + Vector3.up * 1f, Vector3.up, 6f, mask, 0.25f))
            { why = "different ceiling"; return false; }
            float[] heights = new float[] { 0.25f, 1f, 1.7f };
            // Sixteen directions 22.5° apart at three heights make 48 wall rays, each with a 0.2 m
            // tolerance.
            for (int i = 0; i < 16; i++)
            {
                Vector3 da = Quaternion.Euler(0f, i * 22.5f, 0f) * ti.forward;
                Vector3 db = qRel * da;
                foreach (float h in heights)
                {
                    if (!SameRay(a + Vector3.up * h, da, b + Vector3.up * h, db, 6f, mask, 0.2f))
                    { why = "different rocks/walls nearby"; return false; }
                }
            }
            return true;
        }

        private static bool SameRay(Vector3 oa, Vector3 da, Vector3 ob, Vector3 db, float range, int mask, float tol)
        {
            RaycastHit hitA, hitB;
            // Triggers are ignored, so only solid geometry on the mask counts.
            bool ha = Physics.Raycast(oa, da, out hitA, range, mask, QueryTriggerInteraction.Ignore);
            bool hb = Physics.Raycast(ob, db, out hitB, range, mask, QueryTriggerInteraction.Ignore);
            // When only one ray hits, the pair still matches if that hit is within the last 0.3 m
            // of range. With range 6, a hit at 5.8 against a miss matches, and a hit at 5 does
            // not.
            if (ha != hb)
            {
                float d = ha ? hitA.distance : hitB.distance;
                return d > range - 0.3f;
            }
            // Two misses match; two hits match when their distances differ by at most tol.
            return !ha || Mathf.Abs(hitA.distance - hitB.distance) <= tol;
        }

        // How many openings a tile has that are actually plugged into something. The room's
        // entry is always connected; a corridor has exactly one more (running on), a
        // T-junction or a branch has two or more.
        private static int CountConnected(DunGen.Tile t)
        {
            // Sealed openings still count here, because only ConnectedDoorway is checked.
            int n = 0;
            foreach (DunGen.Doorway d in t.AllDoorways)
                if (d != null && d.ConnectedDoorway != null) n++;
            return n;
        }

        // Same room, far away: another copy of the same prefab at least FarSwapMinRooms
        // rooms off, with the same opening open to match, so wall trim and everything
        // line up.
        private DunGen.Tile FindFarTwin(DunGen.Tile into, DunGen.Doorway entry, DunGen.Tile from, out DunGen.Doorway twinEntry)
        {
            // Only LogSwapStats uses this; LoopTick uses FarCandidates, which applies the same
            // filters.
            twinEntry = null;
            GameObject pf = PrefabOf(into);
            int slot = into.AllDoorways.IndexOf(entry);
            if (pf == null || slot < 0) return null;

            Dictionary<DunGen.Tile, int> dist = state.TileDistances(into);

            // Prefer the fewest layout differences, picking at random among equals.
            SortedDictionary<int, List<KeyValuePair<DunGen.Tile, DunGen.Doorway>>> byDiffs =
                new SortedDictionary<int, List<KeyValuePair<DunGen.Tile, DunGen.Doorway>>>();
            foreach (DunGen.Tile t in state.CaveTiles)
            {
                if (t == null || t == into || t == from || PrefabOf(t) != pf) continue;
                if (slot >= t.AllDoorways.Count || t.AllDoorways.Count != into.AllDoorways.Count) continue;

                DunGen.Doorway d = t.AllDoorways[slot];
                if (d == null || d.ConnectedDoorway == null || state.IsSealed(ConnOf(d))) continue;
                if (Plugin.LoopRequireMatchingBehind.Value && !SameNeighbour(entry, d)) continue;

                int dd;
                if (!dist.TryGetValue(t, out dd) || dd < Plugin.FarSwapMinRooms.Value) continue;

                int key = CountDiffs(into, t);
                List<KeyValuePair<DunGen.Tile, DunGen.Doorway>> bucket;
                if (!byDiffs.TryGetValue(key, out bucket)) { bucket = new List<KeyValuePair<DunGen.Tile, DunGen.Doorway>>(); byDiffs[key] = bucket; }
                bucket.Add(new KeyValuePair<DunGen.Tile, DunGen.Doorway>(t, d));
            }
            // A SortedDictionary enumerates keys in ascending order, so the first bucket holds the
            // fewest differences and the method returns inside the first iteration.
            foreach (KeyValuePair<int, List<KeyValuePair<DunGen.Tile, DunGen.Doorway>>> kv in byDiffs)
            {
                KeyValuePair<DunGen.Tile, DunGen.Doorway> pick = kv.Value[UnityEngine.Random.Range(0, kv.Value.Count)];
                twinEntry = pick.Value;
                return pick.Key;
            }
            return null;
        }

        // ------------------------------------------------------------- safety

        // Whether the swap can't be seen: no opening that differs between the two rooms is
        // in view from either end, nothing that would jump is visible in either room, and
        // no other player would notice.
        private bool SwapWouldBeInvisible(PlayerControllerB me, Vector3 nudge)
        {
            // Falls back to the body transform when the player has no gameplay camera.
            Transform eyes = me.gameplayCamera != null ? me.gameplayCamera.transform : me.transform;
            Transform ti = pendingInto.transform;
            Transform tt = pendingTarget.transform;
            // Where the eyes will be after the swap, including any nudge; rotB is the view
            // direction carried through the same tile rotation.
            Vector3 eyeB = tt.TransformPoint(ti.InverseTransformPoint(eyes.position)) + nudge;
            Quaternion rotB = tt.rotation * Quaternion.Inverse(ti.rotation) * eyes.rotation;
            Vector3 fwdB = rotB * Vector3.forward;
            // This uses the mask without the default layer, unlike the geometry checks.
            int mask = StartOfRound.Instance.collidersAndRoomMask;

            // Only openings that differ between the two tiles are checked, and each from its own
            // side; identical openings may be in view.
            for (int i = 0; i < pendingInto.AllDoorways.Count; i++)
            {
                DunGen.Doorway da = pendingInto.AllDoorways[i];
                DunGen.Doorway db = i < pendingTarget.AllDoorways.Count ? pendingTarget.AllDoorways[i] : null;
                if (da == null || db == null) continue;
                if (!SlotDiffers(da, db)) continue;
                if (OpeningVisible(eyes.position, eyes.forward, da, mask)) return false;
                if (OpeningVisible(eyeB, fwdB, db, mask)) return false;
            }

            // Enemies, other players or loose items in view in either tile would appear to jump,
            // so either blocks the swap.
            if (AnythingVisibleIn(pendingInto, eyes.position, eyes.forward, mask, me)) return false;
            if (AnythingVisibleIn(pendingTarget, eyeB, fwdB, mask, me)) return false;

            // The feet end of the move also goes to the other-player check.
            Vector3 feetB = tt.TransformPoint(ti.InverseTransformPoint(me.transform.position)) + nudge;
            if (SomeoneWouldNotice(me, feetB)) return false;
            return true;
        }

        // Frame a rectangle on the opening (the rim alone is thin): visible if any of its
        // points can be seen from the eye.
        private static bool OpeningVisible(Vector3 eye, Vector3 fwd, DunGen.Doorway d, int mask)
        {
            // Nine points: the centre plus 45 % of the socket's width and height in each
            // direction, and the four corners.
            Vector2 sz = DungeonState.SocketSize(d);
            // The doorway origin sits at the bottom of the socket, so the centre is half the
            // socket height above it.
            Vector3 mid = d.transform.position + d.transform.up * (sz.y * 0.5f);
            Vector3 r = d.transform.right * (sz.x * 0.45f);
            Vector3 u = d.transform.up * (sz.y * 0.45f);
            Vector3[] targets = new Vector3[]
            {
                mid,
                mid + r, mid - r, mid + u, mid - u,
                mid + r + u, mid - r + u, mid + r - u, mid - r - u
            };
            foreach (Vector3 p in targets)
                if (Visible(eye, fwd, p, mask, 0.4f)) return true;
            return false;
        }

        // Whether anything that would visibly jump with the swap (enemies, other players,
        // loose items) can be seen inside a tile.
        private bool AnythingVisibleIn(DunGen.Tile t, Vector3 eye, Vector3 fwd, int mask, PlayerControllerB me)
        {
            // The tile bounds are grown by 1 m so things standing in the doorway still count.
            Bounds b = t.Bounds;
            b.Expand(1f);
            RoundManager rm = RoundManager.Instance;
            if (rm != null && rm.SpawnedEnemies != null)
                foreach (EnemyAI e in rm.SpawnedEnemies)
                    if (e != null && !e.isOutside && b.Contains(e.transform.position) && Visible(eye, fwd, e.transform.position + Vector3.up * 0.8f, mask, 0.6f))
                        return true;
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
                if (p != null && p != me && p.isPlayerControlled && b.Contains(p.transform.position) && Visible(eye, fwd, p.transform.position + Vector3.up * 1.2f, mask, 0.6f))
                    return true;
            // Loose items are those neither held nor pocketed, found by a scene-wide search on
            // each call.
            foreach (GrabbableObject g in FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None))
            {
                if (g == null || g.isHeld || g.isPocketed) continue;
                Vector3 p = g.transform.position;
                if (!b.Contains(p)) continue;
                if (Visible(eye, fwd, p + Vector3.up * 0.1f, mask, 0.3f)) return true;
            }
            return false;
        }

        private static bool Visible(Vector3 eye, Vector3 fwd, Vector3 p, int mask, float endGap)
        {
            Vector3 d = p - eye;
            float dist = d.magnitude;
            // A point counts only if it is within SwapViewDistance and more than 0.05 m away.
            if (dist > Plugin.SwapViewDistance.Value || dist < 0.05f) return false;
            // 75° on each side of forward, a 150° cone.
            if (Vector3.Angle(fwd, d) > 75f) return false;
            // The line stops endGap short of the point, never more than half the distance, so the
            // target's own collider does not count as cover. At 1 m away with endGap 0.6, it stops
            // 0.5 m short.
            Vector3 end = p - (d / dist) * Mathf.Min(endGap, dist * 0.5f);
            return !Physics.Linecast(eye, end, mask, QueryTriggerInteraction.Ignore);
        }

        // How far beyond the connecting doorway this position is, into the interior.
        private static float DepthInside(DunGen.Tile tile, DunGen.Doorway entry, Vector3 pos)
        {
            Vector3 f = entry.transform.forward;   // +z of a prefab is out through that door
            f.y = 0f;
            if (f.sqrMagnitude < 0.01f) return 0f;
            f.Normalize();
            Vector3 toC = tile.Bounds.center - entry.transform.position;
            toC.y = 0f;
            // The doorway's forward may point in or out, so the direction toward the tile's bounds
            // centre is taken as inward. A player 2 m into the room reads 2; one still in the
            // previous room reads negative.
            Vector3 inward = Vector3.Dot(f, toC) >= 0f ? f : -f;
            Vector3 rel = pos - entry.transform.position;
            rel.y = 0f;
            return Vector3.Dot(rel, inward);
        }

        // Floor near the copy is the right tile, and there's room for you standing there.
        private bool SpotIsSafe(PlayerControllerB me, Vector3 dest, DunGen.Tile mustBe, out string why)
        {
            why = null;
            // The floor under the destination must belong to the intended tile, not a neighbour
            // that overlaps it.
            if (state.FloorTile(dest) != mustBe) { why = "floor there belongs to " + (state.FloorTile(dest) != null ? state.FloorTile(dest).name : "nothing"); return false; }

            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;

            RaycastHit fh;
            // The ray starts 0.5 m up, so ground more than 0.15 m below the spot fails. A normal y
            // under 0.7 means a slope steeper than about 45°.
            bool onFloor = Physics.Raycast(dest + Vector3.up * 0.5f, Vector3.down, out fh, 2f, mask, QueryTriggerInteraction.Ignore);
            if (!onFloor || fh.distance > 0.65f) { why = "no floor under the feet"; return false; }
            if (fh.normal.y < 0.7f) { why = "floor too steep"; return false; }

            CharacterController cc = me.thisController;
            // The capsule is 5 cm fatter than the controller, with fixed sizes used when there is
            // none.
            float r = cc != null ? cc.radius + 0.05f : 0.4f;
            float h = cc != null ? cc.height : 2.4f;
            Vector3 lc = cc != null ? cc.center : new Vector3(0f, 1.2f, 0f);
            Vector3 bot = dest + me.transform.rotation * lc;
            // half is the distance from the capsule's middle to the centres of its end spheres.
            float half = Mathf.Max(0f, h * 0.5f - r);
            // The bottom is lifted 8 cm so the floor itself does not count as an overlap.
            Vector3 p1 = bot - Vector3.up * half + Vector3.up * 0.08f;
            Vector3 p2 = bot + Vector3.up * half;
            if (Physics.CheckCapsule(p1, p2, r, StartOfRound.Instance.collidersAndRoomMask, QueryTriggerInteraction.Ignore))
            { why = "no room to stand"; return false; }

            return true;
        }

        // Closest spot, over an expanding ring around the exact mapped point, where you can
        // stand safely (SpotIsSafe). Stairs, cliff edges, fallen props, or seam rocks are
        // skipped, so you take a step rather than shift into an unsafe spot.
        private bool FindStandableNear(PlayerControllerB me, Vector3 exact, DunGen.Tile target, out Vector3 best)
        {
            best = exact;

            float maxR = Plugin.SwapMaxNudge.Value;
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            string why;
            // Rings are 0.25 m apart up to SwapMaxNudge, with samples spaced about 0.25 m along
            // each ring and at least 8. A ring of 1 m gets about 25. The first ring with any
            // standable sample returns its nearest one, so nearer rings always win.
            for (float r = 0f; r <= maxR + 0.001f; r += 0.25f)
            {
                int samples = r < 0.01f ? 1 : Mathf.Max(8, Mathf.RoundToInt((2f * Mathf.PI * r) / 0.25f));
                float bestDist = float.MaxValue;
                bool found = false;
                for (int i = 0; i < samples; i++)
                {
                    float ang = i * 360f / samples;
                    Vector3 cand = exact + Quaternion.Euler(0f, ang, 0f) * Vector3.forward * r;

                    RaycastHit hit;
                    // The ray starts 1.2 m above the sample and runs 2.6 m, so floors up to 1.4 m
                    // below are found.
                    if (!Physics.Raycast(cand + Vector3.up * 1.2f, Vector3.down, out hit, 2.6f, mask, QueryTriggerInteraction.Ignore))
                        continue;
                    if (hit.normal.y < 0.7f) continue;

                    Vector3 floorPos = hit.point + Vector3.up * 0.02f;
                    // Spots more than 1.2 m above or below the mapped point are skipped, which
                    // rules out other levels.
                    if (Mathf.Abs(floorPos.y - exact.y) > 1.2f) continue;
                    if (!SpotIsSafe(me, floorPos, target, out why)) continue;

                    float d = (floorPos - exact).sqrMagnitude;
                    if (d < bestDist) { bestDist = d; best = floorPos; found = true; }
                }
                if (found) return true;
            }
            return false;
        }

        private void DoSwap(PlayerControllerB me, Vector3 dest)
        {
            Transform ti = pendingInto.transform;
            Transform tt = pendingTarget.transform;

            // The player's facing relative to the room is kept by adding the difference between
            // the two tiles' yaws.
            float dYaw = tt.eulerAngles.y - ti.eulerAngles.y;
            float newYaw = me.transform.eulerAngles.y + dYaw;

            // Last sanity check: feet are still in the tile the swap was planned from, and
            // the destination passes SpotIsSafe (collidersAndRoomMaskAndDefault picks up
            // props, not only walls).
            if (state.FloorTile(me.transform.position) != pendingInto)
            {
                Plugin.Log.LogWarning("Swap cancelled: player isn't standing in " + pendingInto.name + " after all.");
                return;
            }
            string why;
            if (!SpotIsSafe(me, dest, pendingTarget, out why))
            {
                Plugin.Log.LogWarning("Swap cancelled, unsafe destination in " + pendingTarget.name + ": " + why + " at " + dest);
                Plugin.Chat("Swap cancelled (unsafe spot: " + why + ").");
                return;
            }

            Plugin.Verbose("Swap " + pendingInto.name + " " + me.transform.position + " -> " + pendingTarget.name + " " + dest);

            // Recorded before the move, so SwapGuardTick can restore this exact spot and facing.
            guardOrigin = me.transform.position;
            guardOriginYaw = me.transform.eulerAngles.y;
            guardDest = dest;
            // Short window for the fall check in SwapGuardTick.
            guardUntil = Time.time + 3f;

            CharacterController cc = me.thisController;
            if (cc != null) cc.enabled = false;
            me.transform.position = dest;
            if (TargetYRot != null) TargetYRot.SetValue(me, newYaw);
            me.transform.localEulerAngles = new Vector3(0f, newYaw, 0f);
            me.serverPlayerPosition = dest;
            if (cc != null) cc.enabled = true;
            me.teleportedLastFrame = true;
            Physics.SyncTransforms();

            // Set to the target so the next LoopTick sees no tile change and does not plan a new
            // swap at once.
            myLastTile = pendingTarget;
            bool debugBypass = Plugin.OnlyLoops.Value || Plugin.OnlyFarSwaps.Value;
            // Each swap uses one allowance only when swaps are shift-bound and not in debug mode.
            if (Plugin.SwapsOnlyDuringShifts.Value && loopsArmed > 0 && !debugBypass) loopsArmed--;  // uses one per swap
            // The per-kind block is started and shared with everyone before the chat lines are
            // written.
            StartGlobalSwapCooldown(pendingFar);
            Plugin.Chat("No " + (pendingFar ? "far swaps" : "loops") + " for anyone for " + CooldownFor(pendingFar).ToString("0") + "s.");
            // Short local pause before this player can swap again.
            loopCooldownUntil = Time.time + (debugBypass ? 2f : 8f);
            string left = debugBypass ? "debug mode" : Plugin.SwapsOnlyDuringShifts.Value ? loopsArmed + " left this shift" : "any time";
            if (pendingFar)
            {
                Plugin.Log.LogInfo("far swap: " + me.playerUsername + " -> another " + pendingTarget.name + " (" + state.TileDistance(pendingInto, pendingTarget) + " rooms away).");
                Plugin.Chat("Far swap into another " + Short(pendingTarget) + ", " + state.TileDistance(pendingInto, pendingTarget)
                    + " rooms away (" + left + ").");
            }
            else
            {
                Plugin.Log.LogInfo("loop: " + me.playerUsername + " -> other " + pendingTarget.name + ", which leads back into " + (pendingLoopRoom != null ? pendingLoopRoom.name : "?") + ".");
                Plugin.Chat("Loop: keep walking and you're back in the " + Short(pendingLoopRoom) + " you just left (" + left + ").");
            }
        }

        // Whether another player inside is right next to, or can see, either end of the move.
        private bool SomeoneWouldNotice(PlayerControllerB me, Vector3 dest)
        {
            // Both ends of the move are taken 1.2 m above the feet.
            int mask = StartOfRound.Instance.collidersAndRoomMask;
            Vector3 aEye = me.transform.position + Vector3.up * 1.2f;
            Vector3 bEye = dest + Vector3.up * 1.2f;
            foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || p == me || !p.isPlayerControlled || p.isPlayerDead || !p.isInsideFactory) continue;
                Transform eyes = p.gameplayCamera != null ? p.gameplayCamera.transform : p.transform;
                // Another player's eyes within 1.5 m of either end count as noticing, even without
                // a line of sight.
                if (Vector3.Distance(eyes.position, aEye) < 1.5f || Vector3.Distance(eyes.position, bEye) < 1.5f)
                    return true;
                if (Visible(eyes.position, eyes.forward, aEye, mask, 0.6f) || Visible(eyes.position, eyes.forward, bEye, mask, 0.6f))
                    return true;
            }
            return false;
        }

        // ------------------------------------------------------------- unity

        private void Update()
        {
            // When networking stops, the registration is forgotten, the interior is torn down and
            // any early state from the host is discarded.
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null)
            {
                registeredOn = null;
                Teardown();
                pendingRemoteSet = null;
                return;
            }
            // Handlers are registered on host and clients alike; each handler checks the role
            // itself.
            if (registeredOn != nm.CustomMessagingManager)
            {
                registeredOn = nm.CustomMessagingManager;
                registeredOn.RegisterNamedMessageHandler(MsgState, OnStateMessage);
                registeredOn.RegisterNamedMessageHandler(MsgRequest, OnRequestMessage);
                registeredOn.RegisterNamedMessageHandler(MsgLoop, OnLoopMessage);
                registeredOn.RegisterNamedMessageHandler(MsgSwapDone, OnSwapDoneMessage);
                registeredOn.RegisterNamedMessageHandler(MsgSwapCooldown, OnSwapCooldownMessage);
            }

            Dungeon dungeon = CurrentDungeon();
            if (dungeon == null)
            {
                Teardown();
                return;
            }

            if (state == null || state.Dungeon != dungeon)
            {
                Teardown();
                // A failed scan leaves state null, so a new scan is attempted on the next frame.
                try { state = new DungeonState(dungeon); }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Failed to scan interior: " + e);
                    state = null;
                    return;
                }
                Plugin.Chat("Interior ready: " + state.CaveTiles.Count + " cave tiles, " + state.Sealable.Count + " openings can shift.");
                // The stats line is only information, so its failure is logged and does not stop
                // the interior from running.
                try { LogSwapStats(); }
                catch (Exception e) { Plugin.Log.LogWarning("Swap stats failed: " + e.Message); }

                if (nm.IsServer)
                {
                    ResetHost();
                }
                else
                {
                    // A client first applies any set that arrived before the scan finished, then
                    // asks the host for the current one.
                    if (pendingRemoteSet != null) { state.ApplySet(pendingRemoteSet); pendingRemoteSet = null; }
                    SendRequest();
                }
            }

            // The host's shift tick runs before the local swap tick, so seals applied in this
            // frame are seen by LoopTick.
            if (nm.IsServer) HostTick();
            LoopTick();
            DebugKeysTick(nm);
        }

        // Put the camera back after the screenshot is taken (last thing in the frame).
        private void LateUpdate()
        {
            // Running after Update and the game's own scripts, this holds the camera on the photo
            // spot for the frame.
            if (camOverride != null)
            {
                camOverride.position = camOverridePos;
                camOverride.rotation = camOverrideRot;
            }
        }

        private static Dungeon CurrentDungeon()
        {
            RoundManager rm = RoundManager.Instance;
            StartOfRound sor = StartOfRound.Instance;
            // No interior exists in the ship phase or before generation is complete.
            if (rm == null || sor == null || sor.inShipPhase) return null;
            if (!rm.dungeonCompletedGenerating || rm.dungeonGenerator == null || rm.dungeonGenerator.Generator == null) return null;
            Dungeon d = rm.dungeonGenerator.Generator.CurrentDungeon;
            return d != null && d.gameObject != null ? d : null;
        }

        private void Teardown()
        {
            // Every machine clears its local swap state, and any error from ClearAll is ignored.
            loopsArmed = 0;
            loopPending = false;
            loopBlockedUntil = 0f;
            farBlockedUntil = 0f;
            myCaveTime = 0f;
            myLastTile = null;
            if (state != null)
            {
                try { state.ClearAll(); } catch { }
                state = null;
            }
            ResetHost();
        }

        private void ResetHost()
        {
            // Host fields are reset on clients too. The 30-second cooldown means no shift can
            // start in the first half minute after a scan.
            shiftsThisRound = 0;
            currentIsTease = false;
            phase = Phase.Idle;
            pendingSeal.Clear();
            tracks.Clear();
            cooldownUntil = Time.time + 30f;
        }

        // ------------------------------------------------------------- messages

        private void Broadcast()
        {
            // The whole sealed set is sent each time, not a change, so a client that missed a
            // message is corrected by the next one.
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer || state == null) return;

            List<ulong> targets = new List<ulong>();
            foreach (ulong id in nm.ConnectedClientsIds)
                if (id != NetworkManager.ServerClientId) targets.Add(id);
            if (targets.Count == 0) return;

            byte[] bytes = Encode(state.Sealed.Keys);
            // The writer gets 8 spare bytes beyond the encoded set.
            using (FastBufferWriter w = new FastBufferWriter(bytes.Length + 8, Unity.Collections.Allocator.Temp))
            {
                w.WriteBytesSafe(bytes);
                nm.CustomMessagingManager.SendNamedMessage(MsgState, targets, w, NetworkDelivery.ReliableSequenced);
            }
        }

        private void SendStateTo(ulong client)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || state == null) return;
            byte[] bytes = Encode(state.Sealed.Keys);
            using (FastBufferWriter w = new FastBufferWriter(bytes.Length + 8, Unity.Collections.Allocator.Temp))
            {
                w.WriteBytesSafe(bytes);
                nm.CustomMessagingManager.SendNamedMessage(MsgState, client, w, NetworkDelivery.ReliableSequenced);
            }
        }

        private void SendRequest()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || nm.IsServer) return;
            using (FastBufferWriter w = new FastBufferWriter(4, Unity.Collections.Allocator.Temp))
            {
                // The byte's value is ignored; OnRequestMessage only uses the sender.
                byte[] b = new byte[] { 1 };
                w.WriteBytesSafe(b);
                nm.CustomMessagingManager.SendNamedMessage(MsgRequest, NetworkManager.ServerClientId, w, NetworkDelivery.Reliable);
            }
        }

        private void OnRequestMessage(ulong sender, FastBufferReader reader)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return;
            SendStateTo(sender);
        }

        private void OnStateMessage(ulong sender, FastBufferReader reader)
        {
            NetworkManager nm = NetworkManager.Singleton;
            // Only clients apply state; the host's own set is the source.
            if (nm == null || nm.IsServer) return;

            int remaining = reader.Length - reader.Position;
            byte[] bytes = new byte[remaining];
            reader.ReadBytesSafe(ref bytes, remaining);
            List<int> set = Decode(bytes);

            // A set that arrives before the scan finishes is kept, and Update applies it once
            // state exists.
            if (state == null)
            {
                pendingRemoteSet = set;
                return;
            }

            int before = state.Sealed.Count;
            state.ApplySet(set);
            if (state.Sealed.Count != before)
                Plugin.Chat("Host " + (state.Sealed.Count > before ? "sealed" : "reopened") + ": " + state.Sealed.Count + " openings sealed now.");
        }

        private static byte[] Encode(ICollection<int> set)
        {
            // Layout: a count, then each index, 4 bytes apiece. The set {3, 7} gives 12 bytes: 2,
            // 3, 7.
            byte[] b = new byte[4 + set.Count * 4];
            Buffer.BlockCopy(BitConverter.GetBytes(set.Count), 0, b, 0, 4);
            int o = 4;
            foreach (int i in set)
            {
                Buffer.BlockCopy(BitConverter.GetBytes(i), 0, b, o, 4);
                o += 4;
            }
            return b;
        }

        private static List<int> Decode(byte[] bytes)
        {
            List<int> result = new List<int>();
            if (bytes.Length < 4) return result;
            // Reading stops at the count or when the bytes run out; a negative count gives an
            // empty list.
            int n = BitConverter.ToInt32(bytes, 0);
            for (int i = 0; i < n && 4 + i * 4 + 4 <= bytes.Length; i++)
                result.Add(BitConverter.ToInt32(bytes, 4 + i * 4));
            return result;
        }

        // ------------------------------------------------------------- host logic

        private static IEnumerable<PlayerControllerB> ActivePlayersInside()
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.allPlayerScripts == null) yield break;
            foreach (PlayerControllerB p in sor.allPlayerScripts)
            {
                if (p == null || !p.isPlayerControlled || p.isPlayerDead || !p.isInsideFactory) continue;
                yield return p;
            }
        }

        private void HostTick()
        {
            // Interiors with no sealable openings never start shifts.
            if (state == null || state.Sealable.Count == 0) return;

            // When the ship leaves, everything is reopened at once and the phase returns to Idle,
            // without a cooldown.
            if (StartOfRound.Instance.shipIsLeaving)
            {
                if (state.Sealed.Count > 0) { state.ClearAll(); Broadcast(); }
                phase = Phase.Idle;
                return;
            }

            if (Time.time < nextTick) return;
            nextTick = Time.time + 0.25f;
            // The budget refill is tied to the 0.25-second tick, not to frames.
            changeBudget = Mathf.Min(changeBudget + Plugin.MaxChangesPerSecond.Value * 0.25f, Mathf.Max(1f, Plugin.MaxChangesPerSecond.Value));

            HashSet<PlayerControllerB> seen = new HashSet<PlayerControllerB>();
            foreach (PlayerControllerB p in ActivePlayersInside())
            {
                seen.Add(p);
                Track tr;
                if (!tracks.TryGetValue(p, out tr)) { tr = new Track(); tracks[p] = tr; }

                // The previous tile is passed as a hint; a null result keeps the old tile below.
                DunGen.Tile t = state.FindTile(p.transform.position + Vector3.up * 0.5f, tr.LastTile);
                int usedConn;
                // Only a step between two tiles that DungeonState knows to be joined is recorded
                // as a crumb.
                if (t != null && tr.LastTile != null && t != tr.LastTile && state.TryGetConnection(tr.LastTile, t, out usedConn))
                {
                    // Order matters: most recent goes last, StartEvent takes the path from the end.
                    tr.Crumbs.Remove(usedConn);
                    tr.Crumbs.Add(usedConn);
                    // Only the 12 newest crossings are kept.
                    if (tr.Crumbs.Count > 12) tr.Crumbs.RemoveAt(0);
                }
                if (t != null) tr.LastTile = t;

                if (state.IsCave(t))
                {
                    tr.CaveTime += 0.25f;
                    // The chat line is shown once per 30 s bucket of cave time, and only while no
                    // shift runs. 61 s is bucket 2.
                    int bucket = Mathf.FloorToInt(tr.CaveTime / 30f);
                    if (bucket > tr.LastReported && phase == Phase.Idle)
                    {
                        tr.LastReported = bucket;
                        Plugin.Chat(p.playerUsername + " in caves: " + tr.CaveTime.ToString("0") + "s / " + Plugin.TriggerSeconds.Value.ToString("0") + "s");
                    }
                }
                else
                {
                    // Falling 0.5 per tick is 2 s per second, and the reported bucket follows the
                    // value down so later rises are announced again.
                    tr.CaveTime = Mathf.Max(0f, tr.CaveTime - 0.5f);
                    tr.LastReported = Mathf.FloorToInt(tr.CaveTime / 30f);
                }
            }

            List<PlayerControllerB> gone = new List<PlayerControllerB>();
            foreach (KeyValuePair<PlayerControllerB, Track> kv in tracks)
                if (!seen.Contains(kv.Key)) gone.Add(kv.Key);
            // Players who died, left or disconnected lose their track, and with it their crumbs.
            foreach (PlayerControllerB g in gone) tracks.Remove(g);

            switch (phase)
            {
                case Phase.Idle:
                    if (Time.time < cooldownUntil) break;
                    foreach (KeyValuePair<PlayerControllerB, Track> kv in tracks)
                    {
                        Track tr = kv.Value;
                        // A player needs TriggerSeconds of cave time and, after a failed roll,
                        // must wait RecheckSeconds.
                        if (tr.CaveTime < Plugin.TriggerSeconds.Value || Time.time < tr.NextRollAt) continue;

                        float roll = UnityEngine.Random.value;
                        if (roll <= Plugin.TriggerChance.Value)
                        {
                            Plugin.Chat(kv.Key.playerUsername + ": roll " + roll.ToString("0.00") + " <= " + Plugin.TriggerChance.Value.ToString("0.00") + ", shifting!");
                            StartEvent(kv.Key);
                        }
                        else
                        {
                            tr.NextRollAt = Time.time + Plugin.RecheckSeconds.Value;
                            Plugin.Chat(kv.Key.playerUsername + ": roll " + roll.ToString("0.00") + " > " + Plugin.TriggerChance.Value.ToString("0.00")
                                + ", not this time. Next check in " + Plugin.RecheckSeconds.Value.ToString("0") + "s.");
                        }
                        // At most one player rolls per tick, the first eligible one in dictionary
                        // order.
                        break;
                    }
                    break;

                case Phase.Closing:
                case Phase.Holding:
                    // Seal queued openings, newest first, each once nobody can see it.
                    for (int i = pendingSeal.Count - 1; i >= 0 && changeBudget >= 1f; i--)
                    {
                        int ci = pendingSeal[i];
                        // Already sealed entries or ones on the herd route are dropped from the
                        // queue for good.
                        if (state.IsSealed(ci) || herdRoute.Contains(ci)) { pendingSeal.RemoveAt(i); continue; }
                        // The count of sealed openings never goes past MaxSealedAtOnce; the rest
                        // wait.
                        if (state.Sealed.Count >= Plugin.MaxSealedAtOnce.Value) break;
                        // Openings skipped here stay queued and are tried again on the next tick.
                        if (!Plugin.AllowFullTrap.Value && WouldTrap(ci)) continue;
                        if (!CanChangeUnnoticed(ci)) continue;

                        pendingSeal.RemoveAt(i);
                        if (state.ApplySeal(ci))
                        {
                            changeBudget -= 1f;
                            Broadcast();
                            Plugin.Chat("Sealed opening #" + ci + " (" + state.Sealed.Count + " sealed, " + pendingSeal.Count + " still waiting for nobody to look)");
                        }
                    }
                    // Holding just means the queue is empty; sealing continues if a re-plan
                    // refills it.
                    if (phase == Phase.Closing && pendingSeal.Count == 0) phase = Phase.Holding;
                    // Re-plan ahead of the players while the shift runs, so new spots show up
                    // quickly rather than after the timer.
                    if (Plugin.AheadReplanSeconds.Value > 0f && Time.time >= nextAheadPlan && Time.time < eventEnd - 5f)
                    {
                        nextAheadPlan = Time.time + Plugin.AheadReplanSeconds.Value;
                        UpdateHerd(eventPlayer);
                        int added = PlanAhead(eventPlayer, Plugin.AheadCount.Value);
                        if (added > 0) { phase = Phase.Closing; Plugin.Chat("Re-planned: " + added + " more openings ahead of " + eventPlayer.playerUsername + " queued."); }
                    }

                    if (Time.time >= eventEnd)
                    {
                        // Anything still queued is abandoned when the time runs out.
                        pendingSeal.Clear();
                        phase = Phase.Opening;
                        forceOpenAt = Time.time + Plugin.ForceRevertSeconds.Value;
                        Plugin.Verbose("Shift over, reopening when nobody is looking.");
                        Plugin.Chat("Time's up. Reopening " + state.Sealed.Count + " openings when unseen (forced in " + Plugin.ForceRevertSeconds.Value.ToString("0") + "s).");
                    }
                    break;

                case Phase.Opening:
                    // Once forced, the budget and the visibility check are both ignored, so the
                    // budget can go negative.
                    bool force = Time.time >= forceOpenAt;
                    // The keys are copied because RemoveSeal changes Sealed while it is being
                    // walked.
                    foreach (int si in new List<int>(state.Sealed.Keys))
                    {
                        if (!force && (changeBudget < 1f || !CanChangeUnnoticed(si))) continue;
                        state.RemoveSeal(si);
                        changeBudget -= 1f;
                        Broadcast();
                        Plugin.Chat("Reopened #" + si + (force ? " (forced)" : string.Empty) + " (" + state.Sealed.Count + " left)");
                    }
                    if (state.Sealed.Count == 0) EndEvent();
                    break;
            }
        }

        private void StartEvent(PlayerControllerB trigger)
        {
            // Queued seals from any earlier shift are discarded.
            pendingSeal.Clear();
            // A tease skips UpdateHerd, so the last shift's herd sets must not carry over.
            herdRoute.Clear(); herdSides.Clear();

            // The first shift of the round can be a tease: one opening, short. Every later
            // shift is the full thing.
            bool tease = Plugin.FirstShiftTease.Value && shiftsThisRound == 0;
            shiftsThisRound++;
            currentIsTease = tease;

            Track tr;
            if (trigger != null && tracks.TryGetValue(trigger, out tr))
            {
                // Crumbs are walked from the newest back, taking up to PathBehindCount sealable
                // ones, or only one for a tease.
                int pathCount = tease ? 1 : Plugin.PathBehindCount.Value;
                int added = 0;
                for (int i = tr.Crumbs.Count - 1; i >= 0 && added < pathCount; i--)
                {
                    int ci = tr.Crumbs[i];
                    if (state.Sealable.Contains(ci) && !pendingSeal.Contains(ci))
                    {
                        pendingSeal.Add(ci);
                        added++;
                    }
                }
            }

            if (Plugin.SealCaveExits.Value && !tease)
                foreach (int ci in state.CaveExits)
                    if (!pendingSeal.Contains(ci)) pendingSeal.Add(ci);

            // The queue was built newest crumb first with cave exits after; reversing it puts the
            // newest crumb at the end, so it is sealed first and the exits come last.
            pendingSeal.Reverse();
            eventPlayer = trigger;
            if (tease)
            {
                // A tease with no sealable crumb seals one opening ahead instead; nextAheadPlan at
                // the maximum turns off re-planning.
                if (pendingSeal.Count == 0) PlanAhead(trigger, 1);
                nextAheadPlan = float.MaxValue;
                phase = Phase.Closing;
                eventEnd = Time.time + Plugin.TeaseSeconds.Value;
                Plugin.Chat("Tease shift (first of the day): " + pendingSeal.Count + " opening, " + Plugin.TeaseSeconds.Value.ToString("0") + "s.");
                Plugin.Log.LogInfo("Tease shift started" + (trigger != null ? " for " + trigger.playerUsername : string.Empty) + ".");
                return;
            }

            // Steer first, so the spots ahead follow the new layout instead of the old one,
            // and the behind path never cuts you off from your own route.
            UpdateHerd(trigger);
            // Behind-path openings that lie on the route toward the enemies are removed from the
            // queue.
            pendingSeal.RemoveAll(delegate (int c) { return herdRoute.Contains(c); });

            int ahead = PlanAhead(trigger, Plugin.AheadCount.Value);
            nextAheadPlan = Time.time + Plugin.AheadReplanSeconds.Value;
            if (ahead > 0) Plugin.Chat(ahead + " openings ahead queued.");
            // Only full shifts arm swaps; a tease never does.
            ArmLoops(Plugin.LoopMaxPerShift.Value);

            phase = Phase.Closing;
            eventEnd = Time.time + Plugin.EventSeconds.Value;
            Plugin.Chat("Cave shifting: " + pendingSeal.Count + " openings queued, lasts " + Plugin.EventSeconds.Value.ToString("0") + "s.");
            Plugin.Log.LogInfo("The cave is shifting (" + pendingSeal.Count + " openings queued" + (trigger != null ? ", triggered by " + trigger.playerUsername : string.Empty) + ").");
        }

        // Queues openings ahead of the player (BFS from where they're standing, up to
        // AheadMaxDepth rooms, skipping the path just walked), preferring ones in front of
        // them, so there's a wall to hit and go the other way. Returns how many new spots
        // it added.
        private int PlanAhead(PlayerControllerB p, int count)
        {
            // A null player, a count of zero or less, or a player not on a cave tile adds nothing.
            if (p == null || count <= 0) return 0;
            Track tr;
            if (!tracks.TryGetValue(p, out tr) || tr.LastTile == null || !state.IsCave(tr.LastTile)) return 0;

            HashSet<int> behind = new HashSet<int>();
            // The newest max(1, PathBehindCount) crumbs count as behind and are never chosen.
            for (int i = tr.Crumbs.Count - 1, n = 0; i >= 0 && n < Math.Max(1, Plugin.PathBehindCount.Value); i--, n++)
                behind.Add(tr.Crumbs[i]);

            // Sealable openings within reach, with how many rooms away they are.
            Dictionary<int, int> frontier = new Dictionary<int, int>();
            Dictionary<DunGen.Tile, bool> seenT = new Dictionary<DunGen.Tile, bool>();
            seenT[tr.LastTile] = true;
            Queue<KeyValuePair<DunGen.Tile, int>> q = new Queue<KeyValuePair<DunGen.Tile, int>>();
            q.Enqueue(new KeyValuePair<DunGen.Tile, int>(tr.LastTile, 0));
            // An opening is recorded at depth d = parent depth + 1, and the search only expands
            // through cave tiles while d < maxDepth. With maxDepth 3, openings of the current tile
            // are depth 1, those of its neighbours depth 2, and the next tiles' openings depth 3.
            int maxDepth = Mathf.Max(1, Plugin.AheadMaxDepth.Value);
            while (q.Count > 0)
            {
                KeyValuePair<DunGen.Tile, int> cur = q.Dequeue();
                List<int> cs;
                if (!state.TileConns.TryGetValue(cur.Key, out cs)) continue;
                foreach (int ci in cs)
                {
                    if (behind.Contains(ci)) continue;
                    int d = cur.Value + 1;
                    // Breadth-first order means the first depth recorded for an opening is its
                    // shortest one.
                    if (state.Sealable.Contains(ci) && !frontier.ContainsKey(ci)) frontier[ci] = d;
                    DunGen.Tile t2 = state.Other(ci, cur.Key);
                    if (d < maxDepth && t2 != null && state.IsCave(t2) && !seenT.ContainsKey(t2))
                    {
                        seenT[t2] = true;
                        q.Enqueue(new KeyValuePair<DunGen.Tile, int>(t2, d));
                    }
                }
            }

            // A herded player is walking straight at the enemies; their spots are never
            // sealed. The branches just off that road are, a step ahead, so backtracking
            // is forced sooner and the enemies follow away from everyone.
            foreach (int ci in herdSides)
                if (state.Sealable.Contains(ci) && !behind.Contains(ci) && !frontier.ContainsKey(ci))
                    frontier[ci] = 1;
            // Route openings are removed last, so nothing added above can put them back.
            foreach (int ci in herdRoute) frontier.Remove(ci);

            Vector3 fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
            Vector3 pp = p.transform.position;
            List<KeyValuePair<float, int>> ranked = new List<KeyValuePair<float, int>>();
            foreach (KeyValuePair<int, int> kv in frontier)
            {
                int ci = kv.Key;
                if (state.IsSealed(ci) || pendingSeal.Contains(ci)) continue;

                // In front beats far: the thing that matters is a spot on the player's own
                // path, since a passage to the side may never be reached. The small depth
                // term breaks ties toward spots about two rooms away.
                Vector3 to = state.OpeningCentre(ci) - pp; to.y = 0f;
                // ahead ranges from 1 straight in front to -1 straight behind, measured on the
                // horizontal plane.
                float ahead = to.sqrMagnitude > 0.01f ? Vector3.Dot(fwd, to.normalized) : 0f;
                // Lower scores rank first. Straight ahead two rooms off scores about -1.5,
                // straight ahead four rooms off about -0.3, and straight behind two rooms off
                // about +1.5, each plus up to 0.4 random.
                float score = -ahead * 1.5f + Mathf.Abs(kv.Value - 2) * 0.6f + UnityEngine.Random.value * 0.4f;
                if (herdSides.Contains(ci)) score -= 4f;   // route-killers: cut backtracking early
                ranked.Add(new KeyValuePair<float, int>(score, ci));
            }
            ranked.Sort(delegate (KeyValuePair<float, int> a, KeyValuePair<float, int> b) { return a.Key.CompareTo(b.Key); });

            int added = 0;
            foreach (KeyValuePair<float, int> r in ranked)
            {
                // The seal loop starts at the list end, so the best-ranked opening goes last and each
                // next one in front of the ones added before it. Only count new ones are added.
                if (added >= count) break;
                // With the queue [x] and picks a then b, a goes to index 1 giving [x, a] and b to
                // index 1 giving [x, b, a], so a is sealed first.
                pendingSeal.Insert(pendingSeal.Count - added, r.Value);
                added++;
            }
            return added;
        }

        // Steers the shifts so the player who triggered them walks toward the enemies:
        // the path ahead to the nearest one is off-limits for sealing, and the branches
        // just off it are sealed before anything ahead of the player, funneling them
        // along the route instead of letting backtracking loop them around.
        private void UpdateHerd(PlayerControllerB p)
        {
            herdRoute.Clear();
            herdSides.Clear();
            if (!Plugin.HerdTowardEnemies.Value || p == null) return;
            Track tr;
            if (!tracks.TryGetValue(p, out tr) || tr.LastTile == null) return;

            RoundManager rm = RoundManager.Instance;
            if (rm == null || rm.SpawnedEnemies == null) return;
            // Names are comma-separated, trimmed and matched without regard to case.
            HashSet<string> ignore = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (string part in Plugin.HerdIgnoreEnemies.Value.Split(','))
                if (part.Trim().Length > 0) ignore.Add(part.Trim());

            // Enemies inside (enemies outside stay out of shuffling entirely).
            HashSet<DunGen.Tile> targets = new HashSet<DunGen.Tile>();
            Dictionary<DunGen.Tile, string> targetName = new Dictionary<DunGen.Tile, string>();
            foreach (EnemyAI e in rm.SpawnedEnemies)
            {
                if (e == null || e.isEnemyDead || e.isOutside || e.enemyType == null) continue;
                if (ignore.Contains(e.enemyType.enemyName)) continue;
                // Enemies outside any known tile are ignored.
                DunGen.Tile t = state.FindTile(e.transform.position + Vector3.up * 0.5f, null);
                if (t == null) continue;
                targets.Add(t);
                targetName[t] = e.enemyType.enemyName;
            }

            // path is a list of connection indices, walked from the player's tile through Other;
            // an empty result turns herding off.
            List<int> path = state.RouteTo(tr.LastTile, targets, Plugin.HerdMaxRooms.Value);
            if (path == null || path.Count == 0) return;

            foreach (int ci in path) herdRoute.Add(ci);

            // Other openings of the first tiles between us and the enemy: the roads that
            // would let them turn back instead.
            DunGen.Tile cur = tr.LastTile;
            // The player's tile and up to two tiles further along the route give their other
            // sealable openings as side passages.
            for (int i = 0; i <= Math.Min(2, path.Count - 1); i++)
            {
                List<int> cs;
                if (state.TileConns.TryGetValue(cur, out cs))
                    foreach (int ci in cs)
                        if (!herdRoute.Contains(ci) && state.Sealable.Contains(ci)) herdSides.Add(ci);
                cur = state.Other(path[i], cur);
                if (cur == null) break;
            }

            // The route is walked to its last tile to name the enemy there; the name falls back to
            // "an enemy".
            DunGen.Tile end = tr.LastTile;
            foreach (int ci in path)
            {
                DunGen.Tile nx = state.Other(ci, end);
                if (nx == null) break;
                end = nx;
            }
            string name;
            if (!targetName.TryGetValue(end, out name)) name = "an enemy";

            Plugin.Chat("Herding " + p.playerUsername + " toward " + name + ", " + path.Count + " rooms away ("
                + herdSides.Count + " side passages to close).");
        }

        // True if sealing would leave the tile the player is standing in with no way out.
        private bool WouldTrap(int idx)
        {
            // Only players with a tracked tile on either side of this opening are checked.
            DunGen.DoorwayConnection c = state.Connections[idx];
            foreach (KeyValuePair<PlayerControllerB, Track> kv in tracks)
            {
                DunGen.Tile t = kv.Value.LastTile;
                if (t == null) continue;
                if (t == c.A.Tile || t == c.B.Tile)
                {
                    if (state.AllSealed(t, idx)) return true;
                }
            }
            return false;
        }

        private void EndEvent()
        {
            phase = Phase.Idle;
            // A tease shift is a small surprise, so it has its own cooldown setting.
            float secs = currentIsTease ? Plugin.TeaseCooldownSeconds.Value : Plugin.CooldownSeconds.Value;
            cooldownUntil = Time.time + secs;
            currentIsTease = false;
            // Disarming happens at the end of every shift, tease or full.
            ArmLoops(0);
            // Every tracked player starts over and needs the full TriggerSeconds before the next
            // roll.
            foreach (KeyValuePair<PlayerControllerB, Track> kv in tracks)
            {
                kv.Value.CaveTime = 0f;
                kv.Value.NextRollAt = 0f;
                kv.Value.LastReported = 0;
            }
            Plugin.Verbose("Cave back to normal.");
            Plugin.Chat("Cave back to normal. Cooldown " + secs.ToString("0") + "s.");
        }

        private void ForceReopenAll()
        {
            if (state == null) return;
            // Unlike the Opening phase, this reopens everything at once, seen or not.
            state.ClearAll();
            Broadcast();
            pendingSeal.Clear();
            EndEvent();   // also disarms this shift's loops
        }

        // ------------------------------------------------------------- safety

        // Conservative on purpose: a change is skipped if any player could see (or is
        // close next to) any of the openings' connection points, including the spot
        // where the other side would appear. Misses a little caution is better than
        // ever changing something someone is looking at.
        private bool CanChangeUnnoticed(int idx)
        {
            DunGen.DoorwayConnection c = state.Connections[idx];
            DunGen.Doorway d = c.A;
            Vector2 size = DungeonState.SocketSize(d);
            Vector3 centre = state.OpeningCentre(idx);               // both openings are the same wall

            // Six target points: the centre, 40 % of the width to each side, 35 % of the height
            // up, and two lower points offset sideways.
            Vector3 r = d.transform.right * (size.x * 0.4f);
            Vector3 u = d.transform.up * (size.y * 0.35f);
            Vector3[] targets = new Vector3[]
            {
                centre, centre + r, centre - r, centre + u, centre - u + r * 0.5f, centre - u - r * 0.5f
            };

            int mask = StartOfRound.Instance.collidersAndRoomMask;
            foreach (PlayerControllerB p in ActivePlayersInside())
            {
                Transform eyes = p.gameplayCamera != null ? p.gameplayCamera.transform : p.transform;
                Vector3 eye = eyes.position;

                // Being closer than MinPlayerDistance to the opening blocks a change, whatever the
                // player is facing.
                if (Vector3.Distance(p.transform.position, centre) < Plugin.MinPlayerDistance.Value) return false;

                foreach (Vector3 tg in targets)
                {
                    Vector3 dir = tg - eye;
                    float dist = dir.magnitude;
                    // Points more than 60 m away or more than 80° off a player's view direction
                    // are ignored.
                    if (dist > 60f) continue;
                    if (Vector3.Angle(eyes.forward, dir) > 80f) continue;

                    // The line stops up to 1.5 m short, or half the distance, so the opening's own
                    // frame does not count as cover; any clear line means the change would be
                    // seen.
                    Vector3 end = tg - dir.normalized * Mathf.Min(1.5f, dist * 0.5f);
                    if (!Physics.Linecast(eye, end, mask, QueryTriggerInteraction.Ignore)) return false;
                }
            }
            return true;
        }

        // ------------------------------------------------------------- debug

        private void DebugKeysTick(NetworkManager nm)
        {
            // Debug keys work only when enabled in config and while an interior exists.
            if (!Plugin.DebugKeys.Value || state == null) return;
            Keyboard kb = Keyboard.current;
            if (kb == null) return;

            if (kb[Key.F7].wasPressedThisFrame && nm.IsServer)
            {
                PlayerControllerB p = StartOfRound.Instance.localPlayerController;
                // The local player is only used as the trigger if the host tracks them; otherwise
                // null means no crumbs, no plan ahead and no herding.
                if (p == null || !tracks.TryGetValue(p, out _)) p = null;
                // A shift already running is cleared before the forced one starts.
                if (phase != Phase.Idle) { state.ClearAll(); Broadcast(); pendingSeal.Clear(); }
                bool shift = kb[Key.LeftShift].isPressed || kb[Key.RightShift].isPressed;
                // Zero makes StartEvent treat the shift as the first of the round, so it is a
                // tease if FirstShiftTease is on; otherwise the count is at least 1, which forces
                // a full shift.
                shiftsThisRound = shift ? 0 : Math.Max(1, shiftsThisRound);   // Shift+F7 forces a tease shift
                Plugin.Chat(shift ? "Shift+F7: forcing a tease shift." : "F7: forcing a full shift.");
                StartEvent(p);
            }

            // F10 ends a shift early (host only); Shift+F10 prints a status line.
            bool shiftHeld = kb[Key.LeftShift].isPressed || kb[Key.RightShift].isPressed;
            if (kb[Key.F10].wasPressedThisFrame)
            {
                if (shiftHeld) Status(nm);
                else if (nm.IsServer) { ForceReopenAll(); Plugin.Chat("F10: everything reopened."); }
                else Plugin.Chat("F10 only works for the host.");
            }
            // Only one photo tour runs at a time.
            if (kb[Key.F9].wasPressedThisFrame)
            {
                if (photoRunning) Plugin.Chat("Photo tour already running.");
                else StartCoroutine(PhotoTour());
            }
            if (kb[Key.F7].wasPressedThisFrame && !nm.IsServer)
                Plugin.Chat("F7 only works for the host.");
        }

        private void Status(NetworkManager nm)
        {
            PlayerControllerB me = StartOfRound.Instance.localPlayerController;
            // No tile hint is passed here, so the status reflects a fresh lookup.
            DunGen.Tile t = me != null ? state.FindTile(me.transform.position + Vector3.up * 0.5f, null) : null;
            string tileDesc = t == null ? "not in any room (out of the level?)" : (state.IsCave(t) ? "cave: " : "facility: ") + t.name.Replace("(Clone)", string.Empty).Trim();

            float loopLeft = Mathf.Max(0f, loopBlockedUntil - Time.time);
            float farLeft = Mathf.Max(0f, farBlockedUntil - Time.time);
            string host = nm.IsServer
                ? "phase " + phase + ", " + state.Sealed.Count + " sealed, " + pendingSeal.Count + " queued, next shift possible in " + Mathf.Max(0f, cooldownUntil - Time.time).ToString("0") + "s"
                : "client";

            string swapsDesc = (Plugin.OnlyLoops.Value || Plugin.OnlyFarSwaps.Value) ? "debug swaps on"
                : Plugin.SwapsOnlyDuringShifts.Value ? (loopsArmed + " swaps armed")
                : "swaps any time (cave time " + myCaveTime.ToString("0") + "/" + Plugin.SwapMinCaveSeconds.Value.ToString("0") + "s)";
            string line = "Status: you are in " + tileDesc + " | " + host + " | " + swapsDesc
                + ", loop cooldown " + loopLeft.ToString("0") + "s, far-swap cooldown " + farLeft.ToString("0") + "s";
            Plugin.Log.LogInfo(line);
            Plugin.Chat(line, true);

        }

        // Saves real screenshots of up to five cave openings, each before and after
        // sealing it, from a spot a few metres inside the cave.
        private bool photoRunning;

        private IEnumerator PhotoTour()
        {
            // The tour seals and reopens openings on this machine only, with no Broadcast, and
            // moves the local camera.
            PlayerControllerB local = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
            if (local == null || local.gameplayCamera == null || state == null) yield break;
            // The tour refuses to run during a shift or while anything is sealed, since it seals
            // and reopens openings itself.
            if (phase != Phase.Idle || state.Sealed.Count > 0)
            {
                Plugin.Chat("Photo tour skipped: a shift is in progress (press F10 to end it first).");
                Plugin.Log.LogWarning("Photo tour skipped: a shift is in progress.");
                yield break;
            }
            photoRunning = true;
            Plugin.Chat("Photo tour started. Walls will flash in and out for a few seconds - that's the tour, not a shift.");

            // Openings spread along every cave hallway: interior tunnels plus ship/facility exits.
            List<int> picks = new List<int>();
            // Internal openings come first, then exits, and the pool is sampled at an even step to
            // spread the picks. With 23 openings the step is 4, which picks indexes 0, 4, 8, 12
            // and 16.
            List<int> pool = new List<int>(state.CaveInternal);
            pool.AddRange(state.CaveExits);
            int step = Mathf.Max(1, pool.Count / 5);
            for (int i = 0; i < pool.Count && picks.Count < 5; i += step)
                if (!state.IsSealed(pool[i])) picks.Add(pool[i]);
            if (picks.Count == 0) { Plugin.Log.LogWarning("Photo tour: no shiftable cave openings in this interior."); photoRunning = false; yield break; }

            // Each tour saves to a new folder named by the local date and time.
            string dir = Path.Combine(BepInEx.Paths.BepInExRootPath, "Shifter_Photos", DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));
            Directory.CreateDirectory(dir);

            Transform camT = local.gameplayCamera.transform;
            Vector3 savedLocalPos = camT.localPosition;
            Quaternion savedLocalRot = camT.localRotation;
            GameObject lamp = null;
            if (local.helmetLight != null)
            {
                // A copy of the helmet light with its renderers removed lights each shot from the
                // camera spot.
                lamp = UnityEngine.Object.Instantiate(local.helmetLight.gameObject);
                foreach (Renderer r in lamp.GetComponentsInChildren<Renderer>(true)) UnityEngine.Object.Destroy(r);
                Light lt = lamp.GetComponent<Light>();
                if (lt != null) lt.enabled = true;
                lamp.SetActive(true);
            }
            try { if (HUDManager.Instance != null) HUDManager.Instance.HideHUD(true); } catch { }

            int n = 0;
            foreach (int idx in picks)
            {
                // The interior can be torn down during the waits; the tour then ends and puts the camera back.
                if (state == null) break;
                // The doorway on the cave side is used, so the camera stands in the cave.
                DunGen.Doorway d = state.Connections[idx].A;
                if (!state.IsCave(d.Tile)) d = state.Connections[idx].B;
                Vector2 size = DungeonState.SocketSize(d);
                Vector3 centre = d.transform.position + d.transform.up * (size.y * 0.5f);
                Vector3 inward = -d.transform.forward;
                // The camera goes 1.6 m up and 5 m along the doorway's negative forward; if a wall
                // is in the way it is pulled back to 0.4 m in front of that wall.
                Vector3 eye = d.transform.position + Vector3.up * 1.6f + inward * 5f;
                RaycastHit wallHit;
                if (Physics.Linecast(centre + inward * 0.5f, eye, out wallHit, StartOfRound.Instance.collidersAndRoomMask, QueryTriggerInteraction.Ignore))
                    eye = wallHit.point - (eye - centre).normalized * 0.4f;

                camOverride = camT;          // hold the camera on that spot while we wait
                camOverridePos = eye;
                camOverrideRot = Quaternion.LookRotation(centre - eye, Vector3.up);
                if (lamp != null) { lamp.transform.position = eye; lamp.transform.rotation = camOverrideRot; }
                // The wait lets the camera and light settle before the first shot.
                yield return new WaitForSeconds(1.2f);

                yield return Capture(Path.Combine(dir, n.ToString("00") + "_opening" + idx + "_A_before.png"));
                if (state == null) break;
                // The seal is applied only locally, and it is removed right after the second shot.
                state.ApplySeal(idx);
                yield return new WaitForSeconds(1.2f);
                yield return Capture(Path.Combine(dir, n.ToString("00") + "_opening" + idx + "_B_after.png"));
                if (state == null) break;
                state.RemoveSeal(idx);
                n++;
            }
            // The camera override is dropped before the saved local pose is restored, otherwise
            // LateUpdate would move the camera back.
            camOverride = null;
            camT.localPosition = savedLocalPos;
            camT.localRotation = savedLocalRot;
            if (lamp != null) UnityEngine.Object.Destroy(lamp);
            try { if (HUDManager.Instance != null) HUDManager.Instance.HideHUD(false); } catch { }

            photoRunning = false;
            Plugin.Chat("Photo tour done: " + (n * 2) + " screenshots in BepInEx/Shifter_Photos.");
            Plugin.Log.LogInfo("Photo tour saved " + (n * 2) + " screenshots to " + dir);
        }

        // Camera override used by the photo tour (applied in LateUpdate, after Update).
        private Transform camOverride;
        /// <summary>
        /// Held world position and rotation, which LateUpdate reapplies while camOverride is set.
        /// </summary>
        private Vector3 camOverridePos;
        private Quaternion camOverrideRot;

        private static IEnumerator Capture(string file)
        {
            // A screen capture has to wait for the end of the frame so the rendered image is
            // complete.
            yield return new WaitForEndOfFrame();
            Texture2D tex = ScreenCapture.CaptureScreenshotAsTexture();
            try { File.WriteAllBytes(file, tex.EncodeToPNG()); }
            catch (Exception e) { Plugin.Log.LogError("Screenshot failed: " + e.Message); }
            // The texture is destroyed whether or not the write succeeded.
            UnityEngine.Object.Destroy(tex);
        }
    }
}
