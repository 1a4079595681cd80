/*
 * Harmony patches on game types. GotoNextLevel is routed through the plugin's
 * HandleTruckGotoNextLevel, which decides whether the original runs. Both engine-start methods are
 * skipped while SuppressEngineStartSound is true. The value passed to ExtractionPoint.HaulGoalSet
 * is replaced with RoundDirector's haulGoal outside the shop.
 */
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Alranix.TruckDropoffOnly
{
    [HarmonyPatch(typeof(TruckScreenText), "GotoNextLevel")]
    internal static class Patch_TruckScreenText_GotoNextLevel
    {
        /// <summary>
        /// A Harmony prefix that returns false skips the original method, so the plugin's boolean
        /// result decides whether the game's level transition happens.
        /// </summary>
        private static bool Prefix(TruckScreenText __instance) => TruckDropoffOnly.Instance.HandleTruckGotoNextLevel(__instance);
    }

    [HarmonyPatch(typeof(TruckScreenText))]
    internal static class Patch_TruckScreenText_EngineStartSound_Mute
    {
        [HarmonyPatch("EngineStartSound")]
        [HarmonyPrefix]
        private static bool Prefix() => !TruckDropoffOnly.Instance.SuppressEngineStartSound;
    }

    [HarmonyPatch]
    internal static class Patch_TruckScreenText_EngineStartRPC_Mute
    {
        /// <summary>
        /// The method is resolved by its PhotonMessageInfo parameter, so only that overload is
        /// patched.
        /// </summary>
        private static MethodBase TargetMethod() => AccessTools.Method(typeof(TruckScreenText), "EngineStartRPC", new[] { typeof(PhotonMessageInfo) });
        private static bool Prefix() => !TruckDropoffOnly.Instance.SuppressEngineStartSound;
    }

    [HarmonyPatch]
    internal static class Patch_ExtractionPoint_HaulGoalSet_ForceSingle
    {
        private static MethodBase TargetMethod() => AccessTools.Method(typeof(ExtractionPoint), "HaulGoalSet");
        /// <summary>
        /// Each extraction point gets the round's full haul goal. For example, a value of 1200 with
        /// a haulGoal of 5000 becomes 5000. A goal of 0 or less leaves the game's value as it is.
        /// </summary>
        private static void Prefix(ref int value)
        {
            if (SemiFunc.RunIsShop()) return;
            try
            {
                var rd = RoundDirector.instance; if (rd == null) return;
                // haulGoal is read through reflection. A missing RoundDirector or field leaves
                // value unchanged, and a failed cast is caught and logged.
                var field = AccessTools.Field(rd.GetType(), "haulGoal"); if (field == null) return;
                int goal = (int)field.GetValue(rd);
                if (goal > 0) value = goal;
            }
            catch (Exception ex) { TruckDropoffOnly.Logger.LogDebug("HaulGoalSet Prefix error: " + ex.Message); }
        }
    }
}
