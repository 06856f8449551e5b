// Stand-in for DunGen's generation: builds an interior of 10 m room tiles from map rows
// ('C' cave room, 'F' facility room, '.' nothing; row 0 north, column 0 west).
using System.Collections.Generic;
using DunGen.Tags;
using Unity.Netcode;
using UnityEngine;

namespace DunGen
{
    public static class DungeonBuilder
    {
        public const float CellSize = 10f;
        public const float Height = 4f;
        const float Wall = 0.4f;
        const int RoomLayer = 8;

        // Templates live under an inactive holder, so they stay out of the world but their copies are active.
        static GameObject holder, cavePrefab, facilityPrefab, blockerPrefab;
        static DoorwaySocket socket;

        public static Vector3 CellCentre(int row, int col, Vector3 origin)
        {
            return origin + new Vector3(col * CellSize, 0f, -row * CellSize);
        }

        /// <summary>
        /// Lays rooms out from the given map rows and links every pair of rooms that sit side by
        /// side, with no randomness, unlike DunGen, whose generator grows the dungeon from the flow
        /// graph it is given.
        /// </summary>
        public static Dungeon Build(IList<string> rows, Vector3 origin)
        {
            if (holder == null) MakePrefabs();
            var dungeon = new GameObject("Dungeon").AddComponent<Dungeon>();
            var grid = new Tile[rows.Count][];
            for (int r = 0; r < rows.Count; r++)
            {
                grid[r] = new Tile[rows[r].Length];
                for (int c = 0; c < rows[r].Length; c++)
                {
                    char ch = rows[r][c];
                    if (ch != 'C' && ch != 'F') continue;
                    grid[r][c] = MakeTile(dungeon, ch == 'C', CellCentre(r, c, origin));
                }
            }
            // Doorway order in every room: N, E, S, W.
            for (int r = 0; r < grid.Length; r++)
                for (int c = 0; c < grid[r].Length; c++)
                {
                    var t = grid[r][c];
                    if (t == null) continue;
                    if (c + 1 < grid[r].Length && grid[r][c + 1] != null)
                        Connect(dungeon, t.AllDoorways[1], grid[r][c + 1].AllDoorways[3]);
                    if (r + 1 < grid.Length && c < grid[r + 1].Length && grid[r + 1][c] != null)
                        Connect(dungeon, t.AllDoorways[2], grid[r + 1][c].AllDoorways[0]);
                }
            foreach (var t in dungeon.AllTiles)
                foreach (var d in t.AllDoorways)
                {
                    bool used = d.ConnectedDoorway != null;
                    foreach (var go in d.BlockerSceneObjects) go.SetActive(!used);
                    foreach (var go in d.ConnectorSceneObjects) go.SetActive(used);
                }
            return dungeon;
        }

        static Tile MakeTile(Dungeon dungeon, bool cave, Vector3 position)
        {
            var prefab = cave ? cavePrefab : facilityPrefab;
            var go = Object.Instantiate(prefab);
            go.transform.SetParent(dungeon.transform, false);
            go.transform.position = position;
            var tile = go.GetComponent<Tile>();
            tile.Prefab = prefab;
            tile.Tags = new TagContainer();
            if (cave) tile.Tags.Tags.Add(new Tag("Cave"));
            tile.AllDoorways = new List<Doorway>(go.GetComponentsInChildren<Doorway>(true));
            foreach (var d in tile.AllDoorways)
            {
                d.Tile = tile;
                d.Socket = socket;
                d.BlockerSceneObjects = new List<GameObject>();
                d.ConnectorSceneObjects = new List<GameObject>();
                // The plug is the doorway's solid piece, the frame the one without a collider.
                foreach (var rend in d.GetComponentsInChildren<Renderer>(true))
                    (rend.GetComponent<BoxCollider>() != null ? d.BlockerSceneObjects : d.ConnectorSceneObjects).Add(rend.gameObject);
                d.BlockerPrefabWeights = new List<GameObjectWeight>();
                // The blocker prefab is only listed in the weights here and Build never places it,
                // while DunGen's generator spawns a blocker chosen from these weights in each
                // doorway left unconnected.
                if (!cave) d.BlockerPrefabWeights.Add(new GameObjectWeight(blockerPrefab, 1f));
                d.BlockerPrefabPositionOffset = new Vector3(0f, 1.5f, -Wall / 2f);
            }
            dungeon.AllTiles.Add(tile);
            return tile;
        }

        static void Connect(Dungeon dungeon, Doorway a, Doorway b)
        {
            a.ConnectedDoorway = b;
            b.ConnectedDoorway = a;
            dungeon.Connections.Add(new DoorwayConnection(a, b));
        }

        static void MakePrefabs()
        {
            socket = ScriptableObject.CreateInstance<DoorwaySocket>();
            socket.Size = new Vector2(3f, 3f);
            holder = new GameObject("DunGen Prefabs");
            holder.SetActive(false);
            cavePrefab = MakeRoom("CaveRoom", new Color(0.45f, 0.38f, 0.3f, 1f));
            facilityPrefab = MakeRoom("FacilityRoom", new Color(0.6f, 0.6f, 0.62f, 1f));
            blockerPrefab = Piece("FacilityBlocker", holder.transform, Vector3.zero, Quaternion.identity,
                new Vector3(3f, 3f, Wall), Mat(new Color(0.3f, 0.3f, 0.32f, 1f)));
            blockerPrefab.AddComponent<NetworkObject>();
        }

        // One room: floor, ceiling, four walls with a 3 x 3 m gap in the middle, and a doorway in each gap
        // (forward pointing out of the room) holding a plug and a frame.
        static GameObject MakeRoom(string name, Color colour)
        {
            var mat = Mat(colour);
            var room = new GameObject(name);
            room.layer = RoomLayer;
            room.transform.SetParent(holder.transform, false);
            room.AddComponent<Tile>();
            var t = room.transform;
            Piece("Floor", t, new Vector3(0f, -0.1f, 0f), Quaternion.identity, new Vector3(CellSize, 0.2f, CellSize), mat);
            Piece("Ceiling", t, new Vector3(0f, Height + 0.1f, 0f), Quaternion.identity, new Vector3(CellSize, 0.2f, CellSize), mat);
            float z = CellSize / 2f - Wall / 2f;
            for (int i = 0; i < 4; i++)
            {
                var q = Quaternion.Euler(0f, i * 90f, 0f);
                Piece("Wall", t, q * new Vector3(-3.25f, Height / 2f, z), q, new Vector3(3.5f, Height, Wall), mat);
                Piece("Wall", t, q * new Vector3(3.25f, Height / 2f, z), q, new Vector3(3.5f, Height, Wall), mat);
                Piece("Wall", t, q * new Vector3(0f, 3.5f, z), q, new Vector3(3f, Height - 3f, Wall), mat);
                var door = new GameObject("Doorway " + "NESW"[i]);
                door.layer = RoomLayer;
                door.transform.SetParent(t, false);
                door.transform.localPosition = q * new Vector3(0f, 0f, CellSize / 2f);
                door.transform.localRotation = q;
                door.AddComponent<Doorway>();
                Piece("Blocker", door.transform, new Vector3(0f, 1.5f, -Wall / 2f), Quaternion.identity, new Vector3(3f, 3f, Wall), mat);
                Piece("Connector", door.transform, new Vector3(0f, 1.5f, 0f), Quaternion.identity, Vector3.zero, mat);
            }
            return room;
        }

        // A piece on the Room layer with a renderer; solid (a box collider of the given size) unless size is zero.
        static GameObject Piece(string name, Transform parent, Vector3 position, Quaternion rotation, Vector3 size, Material mat)
        {
            var go = new GameObject(name);
            go.layer = RoomLayer;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            go.transform.localRotation = rotation;
            if (size != Vector3.zero) go.AddComponent<BoxCollider>().size = size;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go;
        }

        static Material Mat(Color colour)
        {
            var mat = new Material();
            mat.SetColor("_Color", colour);
            return mat;
        }
    }
}
