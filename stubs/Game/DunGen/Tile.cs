// Stand-in for DunGen's Tile and Doorway components and the data they point at.
using System.Collections.Generic;
using DunGen.Tags;
using UnityEngine;

namespace DunGen
{
    public class Tile : MonoBehaviour
    {
        public TagContainer Tags = new TagContainer();
        public List<Doorway> AllDoorways = new List<Doorway>();
        public GameObject Prefab;

        public List<Doorway> UnusedDoorways
        {
            get { return AllDoorways.FindAll(d => d.ConnectedDoorway == null); }
        }

        // The room's box in world space: the square cell from the floor up to the ceiling.
        public Bounds Bounds
        {
            get
            {
                // The box always has the fixed cell size, whereas DunGen derives a tile's bounds
                // from its placed geometry.
                return new Bounds(transform.TransformPoint(new Vector3(0f, DungeonBuilder.Height / 2f, 0f)),
                    new Vector3(DungeonBuilder.CellSize, DungeonBuilder.Height, DungeonBuilder.CellSize));
            }
        }
    }

    public class Doorway : MonoBehaviour
    {
        public Tile Tile;
        public Doorway ConnectedDoorway;
        public DoorwaySocket Socket;
        public List<GameObjectWeight> BlockerPrefabWeights = new List<GameObjectWeight>();
        public List<GameObject> BlockerSceneObjects = new List<GameObject>();
        public List<GameObject> ConnectorSceneObjects = new List<GameObject>();
        public Vector3 BlockerPrefabPositionOffset;
        public Vector3 BlockerPrefabRotationOffset;
        public bool AvoidRotatingBlockerPrefab;
        internal GameObject spawnedBlockerPrefab = null;

        public bool HasDoorPrefabInstance { get; set; }
    }

    public class DoorwaySocket : ScriptableObject
    {
        public Vector2 Size;
    }

    public class GameObjectWeight
    {
        public GameObject GameObject;
        public float Weight;

        public GameObjectWeight(GameObject gameObject, float weight)
        {
            GameObject = gameObject;
            Weight = weight;
        }
    }
}
