/*
 * Scans a DunGen dungeon once, when it is constructed, and then closes or reopens the connections
 * that touch cave tiles while the game runs. The constructor fills AllTiles, tileIds, Adjacency
 * and TileConns, and sorts the cave connections that can be sealed. ApplySeal and RemoveSeal add
 * and remove Seal entries in Sealed, keyed by connection index. RouteTo skips sealed connections,
 * but TileDistances ignores them. A seal spawns blocker visuals, taken from the doorway's own
 * weighted prefabs or copied from a donor doorway, plus a collider and a carving NavMesh obstacle
 * on side A. ApplySet brings Sealed in line with a wanted set, and ClearAll reopens everything.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using DunGen;
using DunGen.Graph;
using DunGen.Tags;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace Shifter
{
    /// <summary>
    /// A scanned dungeon: its tiles, connections, and which connections lead into the cave.
    /// </summary>
    internal class DungeonState
    {
        public readonly Dungeon Dungeon;
        /// <summary>
        /// Holds every entry of Dungeon.Connections, including null or incomplete ones, so an int
        /// connection index anywhere in this class is a position in this list.
        /// </summary>
        public readonly List<DoorwayConnection> Connections = new List<DoorwayConnection>();
        public readonly HashSet<Tile> CaveTiles = new HashSet<Tile>();
        public readonly List<Tile> AllTiles = new List<Tile>();
        /// <summary>
        /// Maps an unordered tile pair, encoded by Key, to a connection index. If two connections
        /// join the same pair of tiles, the later index overwrites the earlier one.
        /// </summary>
        public readonly Dictionary<long, int> Adjacency = new Dictionary<long, int>();
        /// <summary>
        /// Lists the connection indexes touching each tile. Only complete connections are recorded,
        /// so a tile with no usable connections has no entry.
        /// </summary>
        public readonly Dictionary<Tile, List<int>> TileConns = new Dictionary<Tile, List<int>>();
        // Connections touching the caves whose opening can be closed, split into those that lead out of
        // the caves and those between two cave tiles.
        public readonly HashSet<int> Sealable = new HashSet<int>();
        public readonly List<int> CaveExits = new List<int>();
        public readonly List<int> CaveInternal = new List<int>();
        /// <summary>
        /// A connection is sealed exactly when its index is a key here. The value records what to
        /// destroy and re-show when the connection is reopened.
        /// </summary>
        public readonly Dictionary<int, Seal> Sealed = new Dictionary<int, Seal>();

        /// <summary>
        /// May be null if the field is not found. Every reader checks for that before calling
        /// GetValue.
        /// </summary>
        private static readonly FieldInfo SpawnedBlockerField =
            typeof(Doorway).GetField("spawnedBlockerPrefab", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// Multiplies material colours on copies when DebugTint is on. Red is kept and green and
        /// blue are mostly removed.
        /// </summary>
        private static readonly Color Tint = new Color(1f, 0.15f, 0.12f, 1f);
        // Index of each tile, used to build the adjacency key below.
        private readonly Dictionary<Tile, int> tileIds = new Dictionary<Tile, int>();

        public DungeonState(Dungeon dungeon)
        {
            Dungeon = dungeon;
            // The tile loop must run before the connection loop, because CanSeal, through
            // FindDonor, reads AllTiles and CaveTiles. Null tiles are skipped so that tileIds
            // stays a dense index into AllTiles.
            foreach (var tile in dungeon.AllTiles)
            {
                if (tile == null) continue;
                tileIds[tile] = AllTiles.Count;
                AllTiles.Add(tile);
                if (IsCaveTile(tile)) CaveTiles.Add(tile);
            }
            // i advances for every connection, including skipped ones, so that indexes stay
            // aligned with Connections.
            int i = 0;
            foreach (var c in dungeon.Connections)
            {
                Connections.Add(c);
                if (c != null && c.A != null && c.B != null && c.A.Tile != null && c.B.Tile != null)
                {
                    Adjacency[Key(c.A.Tile, c.B.Tile)] = i;
                    AddTileConn(c.A.Tile, i);
                    AddTileConn(c.B.Tile, i);
                    bool aIn = CaveTiles.Contains(c.A.Tile), bIn = CaveTiles.Contains(c.B.Tile);
                    // A connection with one cave side counts as an exit, and one with cave tiles
                    // on both sides counts as internal. Connections that fail CanSeal are left out
                    // of all three sets.
                    if ((aIn || bIn) && CanSeal(i))
                    {
                        Sealable.Add(i);
                        if (aIn && bIn) CaveInternal.Add(i); else CaveExits.Add(i);
                    }
                }
                i++;
            }
            Plugin.Log.LogInfo($"Interior scanned: {AllTiles.Count} tiles, {CaveTiles.Count} cave tiles, " +
                               $"{Connections.Count} connections, {Sealable.Count} cave openings that can shift " +
                               $"({CaveExits.Count} lead out of the caves).");
            if (Plugin.VerboseLogging.Value)
            {
                // Collects distinct tag names across all tiles for the verbose log. The HashSet
                // removes duplicates.
                var tags = new HashSet<string>();
                foreach (var t in AllTiles)
                    if (t.Tags != null && t.Tags.Tags != null)
                        foreach (var tg in t.Tags.Tags) tags.Add(SafeTagName(tg));
                Plugin.Log.LogInfo("Tile tags in this interior: " + string.Join(", ", new List<string>(tags).ToArray()));
            }
        }

        private void AddTileConn(Tile t, int i)
        {
            List<int> l;
            if (!TileConns.TryGetValue(t, out l)) { l = new List<int>(); TileConns[t] = l; }
            l.Add(i);
        }

        /// <summary>
        /// Expects a complete connection. If from is neither side, side A's tile is returned.
        /// </summary>
        public Tile Other(int index, Tile from)
        {
            var c = Connections[index];
            return c.A.Tile == from ? c.B.Tile : c.A.Tile;
        }

        /// <summary>True when every connection of this tile except <paramref name="extra"/> is already sealed.</summary>
        public bool AllSealed(Tile t, int extra)
        {
            List<int> l;
            // A null tile, or one with no recorded connections, returns false, so an isolated tile
            // never counts as sealed off.
            if (t == null || !TileConns.TryGetValue(t, out l) || l.Count == 0) return false;
            foreach (int j in l) if (j != extra && !Sealed.ContainsKey(j)) return false;
            return true;
        }

        /// <summary>
        /// Distance, in rooms, from a tile to every other tile connected to it, ignoring seals.
        /// </summary>
        public Dictionary<Tile, int> TileDistances(Tile from)
        {
            // Breadth-first search over TileConns, where each connection is one step, so the first
            // visit gives the fewest rooms. For example, with links A-B and B-C, starting from A
            // gives A 0, B 1, C 2. Unreachable tiles are absent from the result.
            var dist = new Dictionary<Tile, int>();
            if (from == null) return dist;
            var q = new Queue<Tile>();
            dist[from] = 0; q.Enqueue(from);
            while (q.Count > 0)
            {
                var t = q.Dequeue();
                List<int> conns;
                if (!TileConns.TryGetValue(t, out conns)) continue;
                foreach (var i in conns)
                {
                    var o = Other(i, t);
                    if (o == null || dist.ContainsKey(o)) continue;
                    dist[o] = dist[t] + 1; q.Enqueue(o);
                }
            }
            return dist;
        }

        public int TileDistance(Tile a, Tile b)
        {
            // Runs a full search from a on every call and returns -1 when b cannot be reached.
            var d = TileDistances(a);
            int n;
            return d.TryGetValue(b, out n) ? n : -1;
        }

        /// <summary>
        /// The doors (connection indexes) to walk through to get from <paramref name="from"/> to the
        /// nearest tile in <paramref name="targets"/>, not passing more than <paramref name="maxRooms"/>
        /// rooms, or null when nothing is reachable within that.
        /// </summary>
        public List<int> RouteTo(Tile from, HashSet<Tile> targets, int maxRooms)
        {
            // targets must not be null. An empty set returns null straight away, and a start that
            // is already a target needs no doors.
            if (from == null || targets.Count == 0) return null;
            if (targets.Contains(from)) return new List<int>();
            var prevConn = new Dictionary<Tile, int>();
            var prev = new Dictionary<Tile, Tile>();
            var dist = new Dictionary<Tile, int>();
            var q = new Queue<Tile>();
            dist[from] = 0; q.Enqueue(from);
            while (q.Count > 0)
            {
                var t = q.Dequeue();
                // Tiles at distance maxRooms are tested as targets but not expanded. With maxRooms
                // 2, a target two rooms away is found, but one three rooms away is not. With
                // maxRooms 0, only the start itself can match.
                if (dist[t] >= maxRooms) continue;
                List<int> conns;
                if (!TileConns.TryGetValue(t, out conns)) continue;
                foreach (var i in conns)
                {
                    // Sealed connections are treated as impassable, unlike in TileDistances.
                    if (Sealed.ContainsKey(i)) continue;
                    var o = Other(i, t);
                    if (o == null || dist.ContainsKey(o)) continue;
                    dist[o] = dist[t] + 1;
                    prevConn[o] = i; prev[o] = t;
                    // Targets are checked when they are discovered. Discovery happens level by
                    // level, so the first hit still has the fewest doors.
                    if (targets.Contains(o))
                    {
                        var path = new List<int>();
                        var x = o;
                        // Walks back through prev to the start, collecting the connection used at
                        // each step, then reverses the list so it runs from the start outward.
                        while (x != from) { path.Add(prevConn[x]); x = prev[x]; }
                        path.Reverse();
                        return path;
                    }
                    q.Enqueue(o);
                }
            }
            return null;
        }

        static string SafeTagName(Tag tag)
        { try { return tag != null ? (tag.Name ?? String.Empty) : String.Empty; } catch { return String.Empty; } }

        static bool IsCaveTile(Tile t)
        {
            // A tile is a cave if any tag name, or failing that its GameObject name, contains
            // "cave", ignoring case.
            if (t.Tags != null && t.Tags.Tags != null)
                foreach (var tag in t.Tags.Tags)
                    if (SafeTagName(tag).IndexOf("cave", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return t.gameObject.name.IndexOf("cave", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public bool IsCave(Tile t) { return t != null && CaveTiles.Contains(t); }

        long Key(Tile a, Tile b)
        {
            // Both tiles must be in tileIds, otherwise the lookup throws. TryGetConnection checks
            // this first.
            long ia = tileIds[a], ib = tileIds[b];
            // The smaller id goes in the high 32 bits, so (a, b) and (b, a) give the same key. For
            // example, ids 5 and 3 give (3 << 32) | 5.
            if (ia > ib) { long tmp = ia; ia = ib; ib = tmp; }
            return (ia << 32) | ib;
        }

        public bool TryGetConnection(Tile a, Tile b, out int index)
        {
            index = -1;
            if (a == null || b == null || !tileIds.ContainsKey(a) || !tileIds.ContainsKey(b)) return false;
            return Adjacency.TryGetValue(Key(a, b), out index);
        }

        /// <summary>Which dungeon tile is under a position. Prefers the floor beneath the player.</summary>
        public Tile FindTile(Vector3 pos, Tile hint)
        {
            var under = FloorTile(pos);
            if (under != null) return under;
            // Otherwise take the hint tile if it contains the point, then the smallest tile that does.
            if (hint != null && hint.Bounds.Contains(pos)) return hint;
            // When tile bounds overlap, the smallest volume wins, which favours the innermost
            // tile.
            Tile best = null; float bestSize = float.MaxValue;
            foreach (var t in AllTiles)
            {
                if (t == null) continue;
                var b = t.Bounds;
                if (!b.Contains(pos)) continue;
                float s = b.size.x * b.size.y * b.size.z;
                if (s < bestSize) { bestSize = s; best = t; }
            }
            return best;
        }

        /// <summary>
        /// The interior tile with a solid floor directly under this point, or null when nothing solid is
        /// underfoot.
        /// </summary>
        public Tile FloorTile(Vector3 pos)
        {
            // Uses the game's room collision mask when the round object exists, otherwise every
            // layer.
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
            // The ray starts 0.6 above pos and runs 4 units down, so it finds floors from 0.6
            // above to 3.4 below the point. Trigger colliders are ignored.
            if (!Physics.Raycast(pos + Vector3.up * 0.6f, Vector3.down, out var hit, 4f, mask,
                    QueryTriggerInteraction.Ignore)) return null;
            var t = hit.collider.GetComponentInParent<Tile>();
            // A hit on a tile that this state did not scan counts as no tile.
            return t != null && tileIds.ContainsKey(t) ? t : null;
        }

        /// <summary>
        /// Size of the opening at a doorway, taken from its socket. Falls back to 3 x 3 when the doorway
        /// does not report a size.
        /// </summary>
        public static Vector2 SocketSize(Doorway d)
        {
            // Exceptions from reading the socket are swallowed and fall through to the default
            // size.
            try { if (d.Socket != null) return d.Socket.Size; } catch { }
            return new Vector2(3f, 3f);
        }

        /// <summary>The middle of the opening of connection <paramref name="index"/>.</summary>
        public Vector3 OpeningCentre(int index)
        {
            var d = Connections[index].A;
            var s = SocketSize(d);
            // Uses side A's doorway and goes half the socket height up along its up axis. A 3 x 3
            // socket puts the centre 1.5 units above the doorway origin.
            return d.transform.position + d.transform.up * (s.y * 0.5f);
        }

        /// <summary>Whether there is usable geometry for a seal at a doorway.</summary>
        bool CanSeal(int index)
        {
            var c = Connections[index];
            // A doorway with a door instance already has a real door of its own.
            if (c.A.HasDoorPrefabInstance || c.B.HasDoorPrefabInstance) return false;
            // Only mark openings that have blocker visuals of their own or can borrow them.
            return HasVisualSource(c.A) || HasVisualSource(c.B);
        }

        bool HasVisualSource(Doorway d)
        {
            // Uses the same two sources, in the same order, that SealSide later uses to build the
            // visuals.
            return FirstViable(d.BlockerPrefabWeights) != null || FindDonor(d) != null;
        }

        static GameObject FirstViable(List<GameObjectWeight> list)
        {
            // Returns the first entry with an object and a positive weight, or null.
            if (list == null) return null;
            foreach (var gw in list)
                if (gw != null && gw.GameObject != null && gw.Weight > 0f) return gw.GameObject;
            return null;
        }

        /// <summary>
        /// Roulette selection over entries with a positive weight. With weights 1 and 3, the total
        /// is 4. A draw of 0.5 gives pick 2, which is 1 after the first entry and -2 after the
        /// second, so the second object is chosen. list must not be null.
        /// </summary>
        static GameObject PickWeighted(List<GameObjectWeight> list, System.Random rng)
        {
            float total = 0f;
            foreach (var gw in list)
                if (gw != null && gw.GameObject != null && gw.Weight > 0f) total += gw.Weight;
            if (total <= 0f) return null;
            float pick = (float)rng.NextDouble() * total;
            foreach (var gw in list)
            {
                if (gw == null || gw.GameObject == null || gw.Weight <= 0f) continue;
                pick -= gw.Weight;
                if (pick <= 0f) return gw.GameObject;
            }
            // Reached only if float rounding leaves pick just above zero after the last entry.
            return FirstViable(list);
        }

        /// <summary>
        /// An unused opening that already has its blocker visuals in the level, for the openings whose
        /// own BlockerPrefabWeights are not populated.
        /// </summary>
        Doorway FindDonor(Doorway d)
        {
            var tile = d.Tile;
            if (tile == null) return null;
            // The first pass looks at other tiles built from the same prefab, at the doorway in
            // the same position in AllDoorways, and takes it only if it is unconnected and has
            // blocker visuals.
            int idx = tile.AllDoorways.IndexOf(d);
            GameObject mine = null;
            // Exceptions from reading Prefab are swallowed, which leaves mine null and skips the
            // first pass.
            try { mine = tile.Prefab; } catch { }
            if (mine != null && idx >= 0)
            {
                foreach (var t in AllTiles)
                {
                    if (t == tile || t == null) continue;
                    GameObject p = null;
                    try { p = t.Prefab; } catch { }
                    if (p != mine || idx >= t.AllDoorways.Count) continue;
                    var o = t.AllDoorways[idx];
                    if (o != null && o.ConnectedDoorway == null && DonorHasVisuals(o)) return o;
                }
            }
            // Otherwise borrow from any unused cave doorway with the same socket.
            foreach (var t in CaveTiles)
            {
                foreach (var o in t.UnusedDoorways)
                {
                    if (o == null || o == d || o.ConnectedDoorway != null) continue;
                    // Only a doorway with the same socket object can donate in this pass.
                    if (o.Socket != d.Socket) continue;
                    if (DonorHasVisuals(o)) return o;
                }
            }
            return null;
        }

        static bool DonorHasVisuals(Doorway d)
        {
            // Counts as having visuals if a blocker was spawned, read through reflection, or if
            // any blocker scene object is non-null.
            var spawned = SpawnedBlockerField != null ? SpawnedBlockerField.GetValue(d) as GameObject : null;
            if (spawned != null) return true;
            if (d.BlockerSceneObjects != null)
                foreach (var go in d.BlockerSceneObjects) if (go != null) return true;
            return false;
        }

        public bool IsSealed(int index) { return Sealed.ContainsKey(index); }

        /// <summary>
        /// Close off the opening of connection <paramref name="index"/> with blocker geometry and a
        /// barrier. Returns false when it cannot be sealed.
        /// </summary>
        public bool ApplySeal(int index)
        {
            // Already sealed and out-of-range indexes are both refused.
            if (Sealed.ContainsKey(index) || index < 0 || index >= Connections.Count) return false;
            var c = Connections[index];
            if (c == null || c.A == null || c.B == null) return false;
            var seal = new Seal();
            bool any = false;
            // Both sides are always tried, because |= does not short-circuit. Each side gets its
            // own seed, index * 2 or index * 2 + 1, so the same connection picks the same prefabs
            // every time.
            any |= SealSide(c.A, index * 2, seal);
            any |= SealSide(c.B, index * 2 + 1, seal);
            // Neither side produced visuals. This still shows again any connectors that SealSide
            // hid before it failed.
            if (!any) { RemoveSeal(seal); return false; }
            // The collider and NavMesh obstacle are placed only once, on side A.
            AddBarrier(c.A, seal);
            Sealed[index] = seal;
            Plugin.Verbose($"Sealed opening {index} ({c.A.Tile.name} <-> {c.B.Tile.name})");
            return true;
        }

        bool SealSide(Doorway d, int seed, Seal seal)
        {
            // Hide the connector pieces already in the level.
            if (d.ConnectorSceneObjects != null)
                foreach (var go in d.ConnectorSceneObjects)
                    if (go != null && go.activeSelf) { go.SetActive(false); seal.Hidden.Add(go); }

            // Prefer the doorway's own blocker prefabs, and borrow the visuals of another opening
            // when there are none.
            var pool = d.BlockerPrefabWeights ?? new List<GameObjectWeight>();
            // For example, index 4 on side A gives seed 8 * 7919 + 17 = 63369.
            var prefab = PickWeighted(pool, new System.Random(seed * 7919 + 17));
            if (prefab != null)
            {
                var inst = UnityEngine.Object.Instantiate(prefab);
                // Parented without keeping its world pose, so the offsets below are local to the
                // doorway.
                inst.transform.SetParent(d.transform, false);
                inst.transform.localPosition = d.BlockerPrefabPositionOffset;
                inst.transform.localScale = Vector3.one;
                // When this flag is set, the rotation offset is applied in world space, so the
                // doorway's own rotation is ignored.
                if (d.AvoidRotatingBlockerPrefab)
                    inst.transform.rotation = Quaternion.Euler(d.BlockerPrefabRotationOffset);
                else
                    inst.transform.localRotation = Quaternion.Euler(d.BlockerPrefabRotationOffset);
                Prepare(inst);
                seal.Spawned.Add(inst);
                return true;
            }

            var donor = FindDonor(d);
            if (donor == null) return false;
            bool made = false;
            // Copies the donor's spawned blocker, and then each of its blocker scene objects, to
            // this doorway.
            var spawned = SpawnedBlockerField != null ? SpawnedBlockerField.GetValue(donor) as GameObject : null;
            if (spawned != null)
            {
                seal.Spawned.Add(CloneRelative(spawned, donor.transform, d.transform));
                made = true;
            }
            if (donor.BlockerSceneObjects != null)
                foreach (var go in donor.BlockerSceneObjects)
                {
                    if (go == null) continue;
                    seal.Spawned.Add(CloneRelative(go, donor.transform, d.transform));
                    made = true;
                }
            return made;
        }

        static GameObject CloneRelative(GameObject src, Transform from, Transform to)
        {
            // Records the source's pose relative to the donor doorway, then applies that same
            // relative pose to the target doorway.
            var localPos = from.InverseTransformPoint(src.transform.position);
            var localRot = Quaternion.Inverse(from.rotation) * src.transform.rotation;
            var inst = UnityEngine.Object.Instantiate(src);
            inst.transform.SetParent(to, true);
            inst.transform.position = to.TransformPoint(localPos);
            inst.transform.rotation = to.rotation * localRot;
            var srcScale = src.transform.lossyScale;
            var parentScale = to.lossyScale;
            // Divides the source's world scale by the new parent's, so the copy keeps roughly its
            // world size. A zero parent axis falls back to 1.
            inst.transform.localScale = new Vector3(
                parentScale.x != 0f ? srcScale.x / parentScale.x : 1f,
                parentScale.y != 0f ? srcScale.y / parentScale.y : 1f,
                parentScale.z != 0f ? srcScale.z / parentScale.z : 1f);
            // Forces the copy active, in case the source object was inactive.
            inst.SetActive(true);
            Prepare(inst);
            return inst;
        }

        // Optionally tints the copy for debugging, then strips its NetworkObjects so the copy is never
        // registered on the network.
        static void Prepare(GameObject inst)
        {
            if (Plugin.DebugTint.Value)
            {
                foreach (var r in inst.GetComponentsInChildren<Renderer>(true))
                    foreach (var m in r.materials)
                    {
                        if (m == null) continue;
                        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", m.GetColor("_BaseColor") * Tint);
                        if (m.HasProperty("_Color")) m.SetColor("_Color", m.GetColor("_Color") * Tint);
                        if (m.HasProperty("_EmissiveColor"))
                        {
                            m.SetColor("_EmissiveColor", new Color(0.6f, 0f, 0f, 1f));
                            m.EnableKeyword("_EMISSIVE_COLOR_MAP");
                        }
                    }
            }
            inst.name = inst.name.Replace("(Clone)", string.Empty).Trim();
            // Destroy takes effect at the end of the frame, so the NetworkObject components are
            // still present on this frame.
            foreach (var no in inst.GetComponentsInChildren<NetworkObject>(true))
                UnityEngine.Object.Destroy(no);
        }

        static void AddBarrier(Doorway d, Seal seal)
        {
            var size = SocketSize(d);
            var go = new GameObject("ShifterBarrier");
            go.transform.SetParent(d.transform, false);
            // Centred at half the socket height, the same point OpeningCentre gives for side A.
            go.transform.localPosition = new Vector3(0f, size.y * 0.5f, 0f);
            go.transform.localRotation = Quaternion.identity;
            int layer = LayerMask.NameToLayer("Room");
            if (layer >= 0) go.layer = layer;
            var col = go.AddComponent<BoxCollider>();
            // The collider is 0.35 deep, while the obstacle below is 0.6 deep.
            col.size = new Vector3(size.x, size.y, 0.35f);
            var obstacle = go.AddComponent<NavMeshObstacle>();
            obstacle.shape = NavMeshObstacleShape.Box;
            obstacle.size = new Vector3(size.x, size.y, 0.6f);
            // With carveOnlyStationary off, the NavMesh carve is not held back until the obstacle
            // has stopped moving.
            obstacle.carving = true;
            obstacle.carveOnlyStationary = false;
            seal.Spawned.Add(go);
        }

        public void RemoveSeal(int index)
        {
            Seal seal;
            if (!Sealed.TryGetValue(index, out seal)) return;
            // The key is removed before the objects are destroyed, so IsSealed is already false
            // when Reopened is logged.
            Sealed.Remove(index);
            RemoveSeal(seal);
            Plugin.Verbose("Reopened opening " + index);
        }

        /// <summary>
        /// Destroys the copies (with the materials that tinting gave them) and the barrier, shows
        /// hidden connectors again, then empties both lists so a second call does nothing.
        /// </summary>
        static void RemoveSeal(Seal seal)
        {
            // A tinted copy's own materials are not destroyed with it.
            if (Plugin.DebugTint.Value)
                foreach (var go in seal.Spawned)
                    if (go != null)
                        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                            foreach (var m in r.materials) UnityEngine.Object.Destroy(m);
            foreach (var go in seal.Spawned) if (go != null) UnityEngine.Object.Destroy(go);
            foreach (var go in seal.Hidden) if (go != null) go.SetActive(true);
            seal.Spawned.Clear(); seal.Hidden.Clear();
        }

        /// <summary>Keep exactly this set of openings sealed; reopen the others.</summary>
        public void ApplySet(ICollection<int> wanted)
        {
            // Keys are copied first, because RemoveSeal changes Sealed during the loop. ApplySeal
            // can refuse an index, so Sealed may end up smaller than wanted.
            var current = new List<int>(Sealed.Keys);
            foreach (var i in current) if (!wanted.Contains(i)) RemoveSeal(i);
            foreach (var i in wanted) if (!Sealed.ContainsKey(i)) ApplySeal(i);
        }

        public void ClearAll()
        {
            // Keys are copied first, because RemoveSeal removes entries from Sealed during the
            // loop.
            var current = new List<int>(Sealed.Keys);
            foreach (var i in current) RemoveSeal(i);
        }

        /// <summary>
        /// Spawned holds the objects to destroy when the seal is removed, and Hidden holds the
        /// objects to reactivate.
        /// </summary>
        internal class Seal
        {
            public readonly List<GameObject> Spawned = new List<GameObject>();
            public readonly List<GameObject> Hidden = new List<GameObject>();
        }
    }
}
