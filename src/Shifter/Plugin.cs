/*
 * Entry point of the mod. It registers with BepInEx, binds every setting into static ConfigEntry
 * fields that other code reads through Plugin, creates a hidden persistent GameObject carrying
 * ShifterManager, and applies the Harmony patches in this assembly. Awake runs these steps in that
 * order, so the log and all settings are in place before the manager component is added or any
 * patch is applied. Two static helpers handle output: Verbose writes to the BepInEx log only when
 * VerboseLogging is on, and Chat mirrors a message to that log and posts it to the in-game chat
 * through a cached reflection call.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Object = UnityEngine.Object;

namespace Shifter
{
    /// <summary>
    /// BepInEx reads these three constants to identify the plugin. Guid is also reused below as the
    /// Harmony instance id, so changing it changes both identities.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "albeRix.Shifter";
        public const string Name = "Shifter";
        public const string Version = "1.0.0";

        /// <summary>
        /// Holds the plugin's own BepInEx logger so that static code in any class can log. It stays
        /// null until Awake assigns it.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Settings shared across the mod. They are all null until Awake binds them, and code reads
        /// their current values through .Value at the point of use.
        /// </summary>
        internal static ConfigEntry<float> TriggerSeconds, TriggerChance, RecheckSeconds,
            EventSeconds, ForceRevertSeconds, CooldownSeconds,
            MinPlayerDistance, MaxChangesPerSecond;
        internal static ConfigEntry<int> PathBehindCount, AheadCount, AheadMaxDepth, MaxSealedAtOnce;
        internal static ConfigEntry<float> AheadReplanSeconds;
        internal static ConfigEntry<bool> AllowFullTrap, SealCaveExits, DebugKeys, ForceMineshaft, VerboseLogging, DebugChat, DebugTint, FirstShiftTease;
        internal static ConfigEntry<float> TeaseSeconds, TeaseCooldownSeconds;
        internal static ConfigEntry<bool> LoopEnabled;
        internal static ConfigEntry<float> LoopChance;
        internal static ConfigEntry<int> LoopMaxPerShift;
        internal static ConfigEntry<bool> SwapsOnlyDuringShifts;
        internal static ConfigEntry<float> LoopGlobalCooldown, FarSwapGlobalCooldown;
        internal static ConfigEntry<float> SwapMinCaveSeconds, SwapMaxNudge;
        internal static ConfigEntry<float> FarSwapChance;
        internal static ConfigEntry<int> FarSwapMinRooms;
        internal static ConfigEntry<bool> LoopRequireMatchingBehind, LoopCorridorsOnly,
            OnlyLoops, OnlyFarSwaps;
        internal static ConfigEntry<bool> HerdTowardEnemies;
        internal static ConfigEntry<int> HerdMaxRooms;
        /// <summary>
        /// Stored as one raw comma-separated string exactly as written in the config file. The
        /// default lists enemy names that herding should skip.
        /// </summary>
        internal static ConfigEntry<string> HerdIgnoreEnemies;
        internal static ConfigEntry<float> SwapViewDistance;

        /// <summary>
        /// Cached reflection handle to HUDManager.AddChatMessage. It is looked up on the first Chat
        /// call that finds a HUD and is reused after that.
        /// </summary>
        private static System.Reflection.MethodInfo addChat;

        private void Awake()
        {
            // Assigned first because every later step, including Chat and Verbose, logs through
            // this field.
            Log = Logger;

            // Each Bind returns the value already stored in the plugin's config file under that
            // section and key, or writes the default and description if the key is missing. The
            // section names only decide how the file is grouped.
            TriggerSeconds      = Config.Bind("Timing", "TriggerSeconds", 150f, "How many seconds a player must spend in the caves before the cave starts shifting.");
            TriggerChance       = Config.Bind("Timing", "TriggerChance", 0.5f, "Chance (0-1) that it happens each time it checks. 1 = always.");
            RecheckSeconds      = Config.Bind("Timing", "RecheckSeconds", 45f, "If the chance roll fails, how many more seconds in the caves before it rolls again.");
            EventSeconds        = Config.Bind("Timing", "EventSeconds", 90f, "How long the cave stays shifted before it starts quietly putting itself back.");
            ForceRevertSeconds  = Config.Bind("Timing", "ForceRevertSeconds", 60f, "Safety net: after the event ends, anything still sealed this many seconds later is reopened even if someone is looking.");
            CooldownSeconds     = Config.Bind("Timing", "CooldownSeconds", 300f, "Minimum time between two shifts.");

            PathBehindCount     = Config.Bind("Behaviour", "PathBehindCount", 2, "How many of the most recent cave openings the triggering player walked through get sealed behind them.");
            AheadCount          = Config.Bind("Behaviour", "AheadCount", 2, "How many openings AHEAD of the triggering player get sealed (out of sight, deeper in the cave). 0 = off.");
            AheadMaxDepth       = Config.Bind("Behaviour", "AheadMaxDepth", 3, "How many cave rooms ahead of the player an 'ahead' seal can be (1 = only openings of the room they're in).");
            AheadReplanSeconds  = Config.Bind("Behaviour", "AheadReplanSeconds", 20f, "While a shift is active, re-pick openings ahead of the player this often, so the way forward keeps closing as they move. 0 = only once at the start.");
            MaxSealedAtOnce     = Config.Bind("Behaviour", "MaxSealedAtOnce", 10, "Upper limit on how many openings can be sealed at the same time.");
            AllowFullTrap       = Config.Bind("Behaviour", "AllowFullTrap", false, "If false, an opening is never sealed when that would leave a player's current room with no way out.");
            FirstShiftTease     = Config.Bind("Behaviour", "FirstShiftTease", true, "The first shift of each day is tiny: one opening behind the player, short, nothing else. Makes them doubt themselves before the real one.");
            TeaseSeconds        = Config.Bind("Timing", "TeaseSeconds", 30f, "How long the first (tease) shift lasts.");
            TeaseCooldownSeconds = Config.Bind("Timing", "TeaseCooldownSeconds", 120f, "Cooldown after the tease shift before a real one can happen.");
            LoopEnabled         = Config.Bind("Loop", "LoopEnabled", true, "Turns loops and far swaps on or off. They only happen when nothing that differs between the two rooms is on screen.");
            LoopChance          = Config.Bind("Loop", "LoopChance", 0.2f, "Chance (0-1) per cave opening walked through that you get looped: you step into a passage and, without noticing, end up in an identical passage that leads straight back into the room you just left.");
            LoopCorridorsOnly   = Config.Bind("Loop", "LoopCorridorsOnly", false, "Only loop in passages with exactly two openings (tunnels). Most Mineshaft cave pieces are junctions, so this makes loops very rare.");
            LoopGlobalCooldown  = Config.Bind("Loop", "LoopGlobalCooldown", 120f, "After ANY player is looped, nobody can be looped again for this many seconds.");
            FarSwapGlobalCooldown = Config.Bind("Loop", "FarSwapGlobalCooldown", 300f, "After ANY player is far-swapped, nobody can be far-swapped again for this many seconds.");
            SwapsOnlyDuringShifts = Config.Bind("Loop", "SwapsOnlyDuringShifts", false, "If true, loops/far swaps only happen during a shift (old behaviour, limited by LoopMaxPerShift). If false they can happen any time in the caves, limited by the global cooldowns.");
            SwapMinCaveSeconds  = Config.Bind("Loop", "SwapMinCaveSeconds", 60f, "A player must have been in the caves this long before they can be looped or far-swapped.");
            SwapMaxNudge        = Config.Bind("Loop", "SwapMaxNudge", 1.5f, "If no copy has the same surroundings at your exact spot (rocks are scattered differently), swap you to the closest spot you can stand on within this many metres instead. 0 = only exact swaps.");
            SwapViewDistance    = Config.Bind("Loop", "SwapViewDistance", 18f, "How far (m) you can make out details in the dark caves. Differences further away than this don't block a swap. Lower = more swaps, higher = safer.");
            FarSwapChance       = Config.Bind("Loop", "FarSwapChance", 0.05f, "Chance (0-1) per cave opening that you instead get swapped into an identical room FAR away (rolled before LoopChance).");
            FarSwapMinRooms     = Config.Bind("Loop", "FarSwapMinRooms", 6, "A far swap goes to a random identical room at least this many rooms away (best-matching copies first).");
            LoopMaxPerShift     = Config.Bind("Loop", "LoopMaxPerShift", 2, "Only with SwapsOnlyDuringShifts: most loops + far swaps one player can get per shift.");
            LoopRequireMatchingBehind = Config.Bind("Loop", "LoopRequireMatchingBehind", false, "Far swaps: only when the room behind the copy is identical to the one you came from. Off = more far swaps; the swap still waits until you aren't looking back.");
            HerdTowardEnemies   = Config.Bind("Behaviour", "HerdTowardEnemies", true, "Herding: seals never block the shortest open route from the triggering player to the nearest indoor enemy, and close the side passages along it first. The cave doesn't kill - it delivers.");
            HerdMaxRooms        = Config.Bind("Behaviour", "HerdMaxRooms", 8, "Only herd toward enemies at most this many rooms away.");
            HerdIgnoreEnemies   = Config.Bind("Behaviour", "HerdIgnoreEnemies", "Docile Locust Bees,Manticoil,Tulip Snake,Red Locust Bees,Hoarding bug", "Comma-separated enemy names that don't count for herding (harmless or outdoor ones).");
            SealCaveExits       = Config.Bind("Behaviour", "SealCaveExits", true, "Seal every opening that leads from the caves to the rest of the facility.");
            MinPlayerDistance   = Config.Bind("Behaviour", "MinPlayerDistance", 5f, "An opening never changes while any player is closer than this (metres).");
            MaxChangesPerSecond = Config.Bind("Behaviour", "MaxChangesPerSecond", 1f, "How many openings may change per second at most. Lower = slower, sneakier.");

            DebugKeys           = Config.Bind("Debug", "DebugKeys", false, "F7 (host): force a full shift now. Shift+F7 (host): force the small tease shift. F9: photo tour - saves before/after screenshots of cave openings to BepInEx/Shifter_Photos. F10 (host): put everything back. Shift+F10: show status in chat.");
            ForceMineshaft      = Config.Bind("Debug", "ForceMineshaft", false, "TESTING ONLY: every moon generates the Mineshaft interior. Every player in the lobby must have the same value or their interiors won't match.");
            DebugChat           = Config.Bind("Debug", "DebugChat", false, "Show what Shifter is doing in your in-game chat (only you see it): cave timers, chance rolls, seals and reopens. The host sees everything; other players see seal/reopen counts.");
            DebugTint           = Config.Bind("Debug", "DebugTint", false, "Tint every wall Shifter spawns red, so you can tell them apart from the real ones. Only affects walls spawned after it's turned on.");
            OnlyLoops      = Config.Bind("Debug", "OnlyLoops", false, "TESTING: every cave opening you walk through tries a loop (back into the room you just left) whenever a seamless one exists. No shift needed, no limit, only affects you.");
            OnlyFarSwaps   = Config.Bind("Debug", "OnlyFarSwaps", false, "TESTING: every cave opening you walk through tries a far swap (random identical room far away). No shift needed, no limit, only affects you. If both Only* options are on, it picks one at random each time.");
            VerboseLogging      = Config.Bind("Debug", "VerboseLogging", false, "Log every seal/unseal and the dungeon scan.");

            // The manager lives on its own GameObject so it does not depend on the plugin
            // component's object. It is created only after all settings are bound, so anything it
            // reads on creation is already available.
            var go = new GameObject("ShifterManager");
            // Keeps the manager alive across scene loads, so a single instance outlasts level
            // changes instead of being destroyed with each scene.
            Object.DontDestroyOnLoad(go);
            // HideAndDontSave keeps the object out of the hierarchy view and stops it from being
            // saved with a scene.
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<ShifterManager>();

            // PatchAll scans this assembly for Harmony patch classes and applies all of them under
            // the Guid id. It runs after config binding so patches can read settings.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);

            Log.LogInfo($"{Name} {Version} loaded.");
        }

        /// <summary>
        /// Posts msg to in-game chat only when DebugChat is on, unless force is true. Every message
        /// that gets past the first check is also sent to Verbose first, so it can appear in the
        /// log even if chat posting fails. Any exception is caught and logged as a warning, so a
        /// chat failure never reaches the caller.
        /// </summary>
        internal static void Chat(string msg, bool force = false)
        {
            // The null check covers calls made before Awake has bound DebugChat. Such calls return
            // silently unless force is set.
            if (!force && (DebugChat == null || !DebugChat.Value)) return;
            Verbose("[chat] " + msg);
            try
            {
                HUDManager hud = HUDManager.Instance;
                // Without a HUD there is nowhere to post, and the message has already been logged
                // above, so this returns without a warning.
                if (hud == null) return;
                // If the lookup finds nothing, addChat stays null and the lookup is tried again on
                // the next call rather than being cached as a failure.
                if (addChat == null)
                {
                    addChat = AccessTools.Method(typeof(HUDManager), "AddChatMessage", null, null);
                }
                if (addChat != null)
                {
                    // The text is prefixed with a rich-text color tag and a [Shifter] label. The
                    // other three arguments are passed in the order the looked-up method expects,
                    // and a mismatch would throw and end up in the catch below.
                    addChat.Invoke(hud, new object[] { "<color=#c8a060>[Shifter]</color> " + msg, string.Empty, -1, false });
                }
            }
            catch (Exception e)
            {
                // Only the exception message is logged, without the stack trace, and execution
                // carries on normally.
                Log.LogWarning("DebugChat failed: " + e.Message);
            }
        }

        /// <summary>
        /// Silent by default. It is also safe to call before Awake, because a null setting counts
        /// as off.
        /// </summary>
        internal static void Verbose(string msg)
        {
            if (VerboseLogging != null && VerboseLogging.Value) Log.LogInfo(msg);
        }
    }
}
