// Stand-in for the game's enemies and loose items: only the state the plug-in reads.
using UnityEngine;

public class EnemyAI : MonoBehaviour
{
    public bool isOutside;
    public bool isEnemyDead;
    public EnemyType enemyType;
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
}

public class GrabbableObject : MonoBehaviour
{
    public bool isHeld;
    public bool isPocketed;
}
