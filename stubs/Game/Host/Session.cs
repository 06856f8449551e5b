// Stand-in host: the game's part of a round. Starts the network and the chainloader, builds the moon from a
// level file, generates the interior, puts players, enemies and items in and plays the timeline frame by frame.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using BepInEx.Bootstrap;
using DunGen;
using DunGen.Graph;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameStandIn
{
    public enum Role { Single, Host, Client }

    public class Session
    {
        public const float FrameTime = 1f / 30f;
        public const string PoseMessage = "Game.PlayerPose";
        private const int PoseSize = 20;

        public LevelFile Level { get; }
        public NetworkManager Network { get; private set; }
        public RoundManager Round { get; private set; }
        public StartOfRound StartOfRound { get; private set; }
        public HUDManager Hud { get; private set; }
        public readonly List<PlayerControllerB> Players = new List<PlayerControllerB>();
        public PlayerControllerB LocalPlayer => StartOfRound.localPlayerController;
        /// <summary>Frames played so far; the timeline's time is Frame * FrameTime.</summary>
        public int Frame { get; private set; }

        private readonly List<GameObject> created = new List<GameObject>();

        public Session(LevelFile level)
        {
            Level = level;
        }

        public void Begin(Role role = Role.Single, int port = 0)
        {
            GameObject net = Make("NetworkManager");
            Network = net.AddComponent<NetworkManager>();
            if (role == Role.Client)
            {
                Network.StartClient(port);
                // The host numbers clients 1, 2, ...: wait a few seconds for the number to arrive.
                var wait = Stopwatch.StartNew();
                while (Network.LocalClientId == 0 && wait.ElapsedMilliseconds < 5000)
                {
                    EngineLoop.RunFrame(FrameTime);
                    Thread.Sleep(10);
                }
                if (Network.LocalClientId == 0) throw new InvalidOperationException("No answer from a host on port " + port + ".");
            }
            else
            {
                Network.StartHost(role == Role.Host ? port : 0);
            }
            Network.CustomMessagingManager.RegisterNamedMessageHandler(PoseMessage, OnPose);
            Chainloader.Start();

            // The moon: its interiors with their rarities, as the game's level data has them.
            GameObject moon = Make("Systems");
            Round = moon.AddComponent<RoundManager>();
            Round.dungeonGenerator = moon.AddComponent<RuntimeDungeon>();
            StartOfRound = moon.AddComponent<StartOfRound>();
            Hud = moon.AddComponent<HUDManager>();
            var types = new IndoorMapType[Level.Interiors.Count];
            var offered = new IntWithRarity[Level.Interiors.Count];
            for (int i = 0; i < types.Length; i++)
            {
                var flow = ScriptableObject.CreateInstance<DungeonFlow>();
                flow.name = Level.Interiors[i].Name;
                types[i] = new IndoorMapType { dungeonFlow = flow };
                offered[i] = new IntWithRarity(i, Level.Interiors[i].Rarity);
            }
            Round.dungeonFlowTypes = types;
            Round.currentLevel = ScriptableObject.CreateInstance<SelectableLevel>();
            Round.currentLevel.dungeonFlowTypes = offered;
            Round.maps = Level.Maps;

            // The same seed on every peer, as the game's clients generate from the host's seed.
            UnityEngine.Random.InitState(1);
            Round.GenerateNewFloor();

            for (int i = 0; i < Level.Players.Count; i++)
            {
                LevelFile.Spot s = Level.Players[i];
                GameObject go = Make(s.Name);
                go.layer = LayerMask.NameToLayer("Player");
                go.AddComponent<CharacterController>();
                PlayerControllerB p = go.AddComponent<PlayerControllerB>();
                p.playerUsername = s.Name;
                p.actualClientId = (ulong)i;
                p.isInsideFactory = true;
                go.transform.position = Cell(s) + Vector3.up * 0.05f;
                p.serverPlayerPosition = go.transform.position;
                Players.Add(p);
            }
            StartOfRound.allPlayerScripts = Players.ToArray();
            StartOfRound.localPlayerController = Players[(int)Network.LocalClientId];
            // Other players count once their peer sends their pose.
            LocalPlayer.isPlayerControlled = true;

            foreach (LevelFile.Spot s in Level.Enemies)
            {
                GameObject go = Make("Enemy " + s.Name);
                go.transform.position = Cell(s);
                EnemyAI e = go.AddComponent<EnemyAI>();
                e.enemyType = ScriptableObject.CreateInstance<EnemyType>();
                e.enemyType.enemyName = s.Name;
                Round.SpawnedEnemies.Add(e);
            }
            foreach (LevelFile.Spot s in Level.Items)
            {
                GameObject go = Make("Item");
                go.transform.position = Cell(s) + new Vector3(2f, 0.1f, 2f);
                go.AddComponent<GrabbableObject>();
            }
            StartOfRound.inShipPhase = false;
        }

        /// <summary>Plays the timeline until its end; paced to real time when peers must stay in step.</summary>
        public void Run(bool paced)
        {
            var clock = Stopwatch.StartNew();
            while (Frame * FrameTime < Level.End)
            {
                if (paced)
                {
                    int ahead = (int)(Frame * FrameTime * 1000f - clock.ElapsedMilliseconds);
                    if (ahead > 0) Thread.Sleep(ahead);
                }
                RunFrame();
            }
        }

        /// <summary>Plays one frame: the timeline's turns, walks and keys of this frame, the engine's frame, the pose.</summary>
        public void RunFrame()
        {
            var keys = new List<Key>();
            Vector3 walk = Vector3.zero;
            foreach (LevelFile.Step s in Level.Timeline)
            {
                int from = FrameOf(s.At);
                if (s.Action == "turn")
                {
                    if (from == Frame) LocalPlayer.Turn(LevelFile.Num(s.Arg));
                }
                else if (s.Action == "key")
                {
                    if (from != Frame) continue;
                    foreach (string k in s.Arg.Split('+'))
                        keys.Add(k == "Shift" ? Key.LeftShift : (Key)Enum.Parse(typeof(Key), k, true));
                }
                else if (Frame >= from && Frame < FrameOf(s.At + LevelFile.Num(s.Arg)))
                {
                    walk += s.Action == "forward" ? Vector3.forward : s.Action == "back" ? Vector3.back
                        : s.Action == "left" ? Vector3.left : Vector3.right;
                }
            }
            LocalPlayer.walkInput = walk;
            foreach (Key k in keys) Keyboard.current.Press(k);
            EngineLoop.RunFrame(FrameTime);
            foreach (Key k in keys) Keyboard.current.Release(k);
            SendPose();
            Frame++;
        }

        /// <summary>Leaves the round: shuts the network down and removes what the session made.</summary>
        public void End()
        {
            Network.Shutdown();
            if (Round.dungeonGenerator.Generator.CurrentDungeon != null)
                UnityEngine.Object.Destroy(Round.dungeonGenerator.Generator.CurrentDungeon.gameObject);
            foreach (GameObject go in created) UnityEngine.Object.Destroy(go);
            EngineLoop.RunFrame(FrameTime);
        }

        private static int FrameOf(float seconds)
        {
            return (int)Math.Round(seconds / FrameTime);
        }

        private GameObject Make(string name)
        {
            var go = new GameObject(name);
            created.Add(go);
            return go;
        }

        private static Vector3 Cell(LevelFile.Spot s)
        {
            return DungeonBuilder.CellCentre(s.Row, s.Col, Vector3.zero);
        }

        // Pose: player index (int), position x, y, z and yaw (floats).
        private void SendPose()
        {
            if (!Network.IsListening) return;
            var b = new byte[PoseSize];
            Buffer.BlockCopy(BitConverter.GetBytes((int)Network.LocalClientId), 0, b, 0, 4);
            Vector3 p = LocalPlayer.transform.position;
            Buffer.BlockCopy(BitConverter.GetBytes(p.x), 0, b, 4, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(p.y), 0, b, 8, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(p.z), 0, b, 12, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(LocalPlayer.Yaw), 0, b, 16, 4);
            if (Network.IsServer) Relay(b, NetworkManager.ServerClientId);
            else Send(b, new List<ulong> { NetworkManager.ServerClientId });
        }

        private void OnPose(ulong sender, FastBufferReader reader)
        {
            var b = new byte[PoseSize];
            reader.ReadBytesSafe(ref b, PoseSize);
            // The host passes a client's pose on to the other clients.
            if (Network.IsServer) Relay(b, sender);
            int index = BitConverter.ToInt32(b, 0);
            if (index == (int)Network.LocalClientId || index >= Players.Count) return;
            PlayerControllerB other = Players[index];
            other.isPlayerControlled = true;
            other.SetRemotePose(new Vector3(BitConverter.ToSingle(b, 4), BitConverter.ToSingle(b, 8), BitConverter.ToSingle(b, 12)),
                BitConverter.ToSingle(b, 16));
        }

        // To every client but the given one (the host itself or the pose's sender).
        private void Relay(byte[] b, ulong except)
        {
            var targets = new List<ulong>();
            foreach (ulong id in Network.ConnectedClientsIds)
                if (id != NetworkManager.ServerClientId && id != except) targets.Add(id);
            if (targets.Count > 0) Send(b, targets);
        }

        private void Send(byte[] b, List<ulong> targets)
        {
            using (var w = new FastBufferWriter(PoseSize, Allocator.Temp))
            {
                w.WriteBytesSafe(b);
                Network.CustomMessagingManager.SendNamedMessage(PoseMessage, targets, w);
            }
        }
    }
}
