// Stand-in for the game's round state: the players, the ship phase and the layer masks of its physics queries.
using GameNetcodeStuff;
using UnityEngine;

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public PlayerControllerB localPlayerController;
    public bool inShipPhase = true;
    public bool shipIsLeaving;
    // Layers "Room" (8) and "Colliders" (11); the second adds "Default" (0).
    public int collidersAndRoomMask = (1 << 8) | (1 << 11);
    public int collidersAndRoomMaskAndDefault = (1 << 8) | (1 << 11) | 1;

    private void Awake()
    {
        Instance = this;
    }
}
