/*
 * Checks what loading the plug-in sets up: the load log line, Harmony patches owned by its GUID,
 * and the host object with its relay and AudioSource. It also covers the patched methods:
 * PhysGrabObject's NullReferenceException is swallowed, the engine jingle is muted, and the haul
 * goal is kept. Each test starts the game under its own .cfg text and then calls the patched
 * methods directly.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Alranix.TruckDropoffOnly;
using Example;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class LoadingTests
    {
        [Fact]
        public void Loading_binds_settings_builds_the_host_patches_and_starts_the_enforce_loop()
        {
            Game.Start();
            // The load line reports SingleExtractor from the cfg, True by default and False once
            // ForceSingleExtractor is off.
            Assert.Contains("[Info   :TruckDropoffOnly] Alranix.TruckDropoffOnly v1.5.2 loaded — Truck-only drop-off (SingleExtractor=True).", Game.Log.ToString());
            // Each listed method must carry a patch owned by the plug-in's GUID.
            foreach (var method in new MethodBase[]
            {
                AccessTools.Method(typeof(TruckScreenText), "GotoNextLevel"),
                AccessTools.Method(typeof(TruckScreenText), "EngineStartSound"),
                AccessTools.Method(typeof(TruckScreenText), "EngineStartRPC"),
                AccessTools.Method(typeof(ExtractionPoint), "HaulGoalSet"),
                AccessTools.Method(typeof(PhysGrabObject), "OverrideTimersTick"),
                AccessTools.Method(typeof(PhysGrabObject), "Update"),
            })
                Assert.Contains(TruckDropoffOnly.PLUGIN_GUID, Harmony.GetPatchInfo(method).Owners);

            var level = Level.Load();
            Host.Run(1f);
            // Once a level has loaded, the host object, its TruckLiftRelay callback target and an
            // AudioSource all exist, and the truck is an extraction room.
            Assert.Equal("Alranix_TruckDropoffOnly_Host", Game.PluginHost.name);
            Assert.Equal("TruckLiftRelay", PhotonNetwork.CallbackTargets[0].GetType().Name);
            Assert.NotNull(Game.PluginHost.GetComponent<AudioSource>());
            Assert.True(level.Truck.Extraction);

            Game.Start("[Mode]\nForceSingleExtractor = false\n");
            Assert.Contains("(SingleExtractor=False).", Game.Log.ToString());
        }

        [Fact]
        public void PhysGrabObject_NullReferenceException_is_swallowed_and_other_exceptions_are_not()
        {
            Game.Start();
            var grab = new GameObject("Valuable").AddComponent<PhysGrabObject>();
            // On a bare PhysGrabObject both calls return, and each logs one swallowed
            // NullReferenceException.
            grab.OverrideTimersTick();
            grab.Update();
            Assert.Equal(2, Game.Count("Swallowed NRE from PhysGrabObject"));

            // An empty collider list raises ArgumentOutOfRangeException, which is not caught and
            // reaches the caller.
            grab.colliders = new List<Collider>();
            Assert.Throws<ArgumentOutOfRangeException>(() => grab.Update());
        }

        [Fact]
        public void Vanilla_engine_jingle_is_muted_unless_the_cfg_turns_that_off()
        {
            Game.Start();
            var screen = Level.Load().Screen;
            screen.EngineStartSound();
            // Muted by default: neither the local nor the RPC jingle counts. With the mute off,
            // each plays once, giving 2.
            screen.EngineStartRPC(default);
            Assert.Equal(0, screen.engineSoundsPlayed);

            Game.Start("[Sound]\nSuppressVanillaEngineStartSound = false\n");
            screen = Level.Load().Screen;
            screen.EngineStartSound();
            screen.EngineStartRPC(default);
            Assert.Equal(2, screen.engineSoundsPlayed);
        }

        [Fact]
        public void HaulGoalSet_keeps_the_round_goal_except_in_the_shop_or_when_it_is_zero()
        {
            Game.Start();
            var level = Level.Load();
            // The point keeps the round goal of 6000 instead of 1500. A director goal of 0, or the
            // shop, lets the 1500 through.
            level.TruckPoint.HaulGoalSet(1500);
            Assert.Equal(6000, level.TruckPoint.haulGoal);

            level.Director.haulGoal = 0;
            level.TruckPoint.HaulGoalSet(1500);
            Assert.Equal(1500, level.TruckPoint.haulGoal);

            level = Level.Load("Shop");
            level.TruckPoint.HaulGoalSet(1500);
            Assert.Equal(1500, level.TruckPoint.haulGoal);
        }
    }
}
