/*
 * Wraps RoundManager.GenerateNewFloor in a Harmony prefix and postfix. When ForceMineshaft is on,
 * the prefix replaces the current level's dungeonFlowTypes with a single entry for the flow that
 * FindMineshaftIndex finds. The postfix puts the original array back and logs the flow that was
 * generated. The two share saved and savedLevel, so each prefix must be followed by its postfix
 * before the next generation starts.
 */
using System;
using HarmonyLib;
using DunGen;
using DunGen.Graph;
using UnityEngine;

namespace Shifter
{
    /// <summary>
    /// Makes the next interior the Mineshaft. Scoped to exactly one generation: the level's flow list
    /// is swapped to a single entry during GenerateNewFloor and restored afterwards.
    /// </summary>
    [HarmonyPatch(typeof(RoundManager), "GenerateNewFloor")]
    internal static class ForceMineshaftPatch
    {
        static IntWithRarity[] saved;
        static SelectableLevel savedLevel;
        static bool listedFlows;

        /// <summary>Index of the Mineshaft flow in RoundManager.dungeonFlowTypes, or -1.</summary>
        internal static int FindMineshaftIndex(RoundManager rm)
        {
            if (rm.dungeonFlowTypes == null) return -1;
            // The verbose list of interiors is produced only once, on the first call.
            if (!listedFlows)
            {
                listedFlows = true;
                for (int i = 0; i < rm.dungeonFlowTypes.Length; i++)
                {
                    var f = rm.dungeonFlowTypes[i] != null ? rm.dungeonFlowTypes[i].dungeonFlow : null;
                    Plugin.Verbose($"Interior {i}: {(f != null ? f.name : "(none)")}");
                }
            }
            // Match the flow by its asset name.
            for (int i = 0; i < rm.dungeonFlowTypes.Length; i++)
            {
                var f = rm.dungeonFlowTypes[i] != null ? rm.dungeonFlowTypes[i].dungeonFlow : null;
                if (f == null) continue;
                string n = f.name ?? string.Empty;
                // The first flow whose asset name contains "Level3" or "Mine", ignoring case, is
                // used.
                if (n.IndexOf("Level3", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("Mine", StringComparison.OrdinalIgnoreCase) >= 0) return i;
            }
            return -1;
        }

        [HarmonyPrefix]
        static void Prefix(RoundManager __instance)
        {
            // Cleared first, so the postfix restores only when this prefix actually swapped the
            // list.
            saved = null; savedLevel = null;
            if (!Plugin.ForceMineshaft.Value || __instance.currentLevel == null) return;
            int idx = FindMineshaftIndex(__instance);
            if (idx < 0)
            {
                Plugin.Log.LogWarning("ForceMineshaft: couldn't find the Mineshaft interior (turn on VerboseLogging to list them).");
                return;
            }
            savedLevel = __instance.currentLevel;
            saved = savedLevel.dungeonFlowTypes;
            // Being the only entry, it is the only interior that can be chosen.
            var entry = new IntWithRarity(idx, 100, null);
            savedLevel.dungeonFlowTypes = new[] { entry };
        }

        [HarmonyPostfix]
        static void Postfix(RoundManager __instance)
        {
            if (savedLevel != null)
            {
                savedLevel.dungeonFlowTypes = saved;
                var f = __instance.dungeonGenerator != null && __instance.dungeonGenerator.Generator != null
                    ? __instance.dungeonGenerator.Generator.DungeonFlow : null;
                Plugin.Log.LogInfo($"ForceMineshaft: generating {(f != null ? f.name : "?")} (interior {__instance.currentDungeonType}).");
            }
            // Cleared after restoring, so a later postfix without a swap does nothing.
            saved = null; savedLevel = null;
        }
    }
}
