// Stand-in for the game's HUD: the chat (printed to the console) and hiding the HUD.
using System;
using UnityEngine;

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }

    public bool hudHidden;

    private void Awake()
    {
        Instance = this;
    }

    public void AddChatMessage(string chatMessage, string nameOfUserWhoTyped = "", int playerWhoSent = -1, bool dontRepeat = false)
    {
        Console.WriteLine("CHAT: " + chatMessage);
    }

    public void HideHUD(bool hide)
    {
        hudHidden = hide;
    }
}
