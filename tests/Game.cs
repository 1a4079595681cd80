using System;
using System.IO;
using System.Linq;
using Alranix.TruckDropoffOnly;
using BepInEx;
using Example;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;

// The stand-ins hold global state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Starts the game afresh with the plug-in loaded, as the example does, under a .cfg of the test's own.</summary>
    internal static class Game
    {
        public static StringWriter Log;

        public static void Start(string cfg = "")
        {
            Host.Reset();
            new Harmony(TruckDropoffOnly.PLUGIN_GUID).UnpatchAll(TruckDropoffOnly.PLUGIN_GUID);
            PhotonNetwork.InRoom = false;
            PhotonNetwork.IsMasterClient = false;
            PhotonNetwork.Outbox.Clear();
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(Path.Combine(Paths.ConfigPath, TruckDropoffOnly.PLUGIN_GUID + ".cfg"), cfg);
            Console.SetOut(Log = new StringWriter());
            Loader.StartGame();
        }

        /// <summary>The plug-in's kept host object, reached through its relay while a gameplay scene is loaded.</summary>
        public static GameObject PluginHost => PhotonNetwork.CallbackTargets.OfType<Component>().Single().gameObject;

        public static int Count(string text) => Log.ToString().Split(text).Length - 1;
    }
}
