// Stand-in for the game's round logic: the moon's interiors, their generation by rarity and the spawned enemies.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DunGen;
using DunGen.Graph;
using UnityEngine;

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance { get; private set; }

    public IndoorMapType[] dungeonFlowTypes;
    public SelectableLevel currentLevel;
    public RuntimeDungeon dungeonGenerator;
    public int currentDungeonType = -1;
    public bool dungeonCompletedGenerating;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();

    /// <summary>Map rows of each interior by its flow's name (the level file's `map` blocks).</summary>
    internal Dictionary<string, List<string>> maps = new Dictionary<string, List<string>>();

    private void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateNewFloor()
    {
        IntWithRarity[] options = currentLevel.dungeonFlowTypes;
        int total = 0;
        foreach (IntWithRarity o in options) total += o.rarity;
        // Weighted by rarity; with every rarity 0 the first entry is taken.
        int id = options[0].id;
        int roll = total > 0 ? Random.Range(0, total) : 0;
        foreach (IntWithRarity o in options)
        {
            if (roll < o.rarity) { id = o.id; break; }
            roll -= o.rarity;
        }
        currentDungeonType = id;
        DungeonFlow flow = dungeonFlowTypes[id].dungeonFlow;
        DungeonGenerator gen = dungeonGenerator.Generator;
        if (gen.CurrentDungeon != null) Destroy(gen.CurrentDungeon.gameObject);
        gen.DungeonFlow = flow;
        gen.CurrentDungeon = DungeonBuilder.Build(maps[flow.name], Vector3.zero);
        dungeonCompletedGenerating = true;
    }
}

public class SelectableLevel : ScriptableObject
{
    public IntWithRarity[] dungeonFlowTypes;
}

[System.Serializable]
public class IntWithRarity
{
    public int id;
    public int rarity;
    public AnimationCurve curve;

    public IntWithRarity(int id, int rarity, AnimationCurve curve = null)
    {
        this.id = id;
        this.rarity = rarity;
        this.curve = curve;
    }
}

[System.Serializable]
public class IndoorMapType
{
    public DungeonFlow dungeonFlow;
}
