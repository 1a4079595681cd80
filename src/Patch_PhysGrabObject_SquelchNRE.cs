/*
 * Harmony patch that finds the first loaded type whose simple name is PhysGrabObject and attaches
 * a finalizer to its OverrideTimersTick and Update methods, so a NullReferenceException thrown by
 * either is logged at debug level and discarded, while any other exception still propagates.
 */
using BepInEx;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Alranix.TruckDropoffOnly
{
    [HarmonyLib.HarmonyPatch]
    internal static class Patch_PhysGrabObject_SquelchNRE
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // GetTypes can throw for assemblies with types that fail to load, so those assemblies
            // count as empty. Matching is by name only and ignores the namespace.
            var physType = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch { return Array.Empty<Type>(); } })
                .FirstOrDefault(t => t.Name == "PhysGrabObject");
            if (physType == null) yield break;
            var flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            var m1 = physType.GetMethod("OverrideTimersTick", flags);
            var m2 = physType.GetMethod("Update", flags);
            if (m1 != null) yield return m1;
            if (m2 != null) yield return m2;
        }

        /// <summary>
        /// Harmony finalizer: returning null suppresses the exception, and returning it unchanged
        /// rethrows it.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            if (__exception is NullReferenceException) { TruckDropoffOnly.Logger.LogDebug("Swallowed NRE from PhysGrabObject (OverrideTimersTick/Update)."); return null; }
            return __exception;
        }
    }
}
