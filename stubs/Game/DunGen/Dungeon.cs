// Stand-in for DunGen's dungeon objects: Dungeon, DoorwayConnection, RuntimeDungeon, DungeonGenerator,
// DungeonFlow and tags.
using System.Collections.Generic;
using UnityEngine;

namespace DunGen
{
    public class Dungeon : MonoBehaviour
    {
        /// <summary>
        /// Plain public lists that DungeonBuilder fills directly, where DunGen's Dungeon exposes
        /// its tiles and connections as read-only collections.
        /// </summary>
        public List<Tile> AllTiles = new List<Tile>();
        public List<DoorwayConnection> Connections = new List<DoorwayConnection>();
    }

    public class DoorwayConnection
    {
        public Doorway A;
        public Doorway B;

        public DoorwayConnection(Doorway a, Doorway b)
        {
            A = a;
            B = b;
        }
    }

    public class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator = new DungeonGenerator();
    }

    public class DungeonGenerator
    {
        public Dungeon CurrentDungeon { get; set; }
        public Graph.DungeonFlow DungeonFlow;
    }
}

namespace DunGen.Graph
{
    public class DungeonFlow : ScriptableObject
    {
    }
}

namespace DunGen.Tags
{
    public class Tag
    {
        public string Name;

        public Tag(string name)
        {
            Name = name;
        }
    }

    public class TagContainer
    {
        public List<Tag> Tags = new List<Tag>();
    }
}
