/*
 * Checks the departure sequence the plug-in runs in place of the truck screen's GotoNextLevel: the
 * door closes, the truck lifts, and only after a delay does the level change. Each test starts the
 * game under its own .cfg text, loads a scene and advances time with Host.Run or Host.Frame. It
 * then reads positions, RunManager's level-change count, the captured log, the Photon outbox or
 * the plug-in host's AudioSource. Settings in the .cfg switch steps off, change heights and
 * durations, or let the vanilla method run at once.
 */
using System;
using System.IO;
using Example;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    public class LeaveTests
    {
        /// <summary>
        /// Read after each Game.Start; the loop in the next test expects 1 on every pass, so the
        /// count starts from zero with each start.
        /// </summary>
        private static int LevelChanges => RunManager.instance.levelChanges;

        [Fact]
        public void Leaving_closes_the_door_lifts_the_truck_then_changes_level_once()
        {
            // Timeline with the default .cfg: the call returns without a level change and logs
            // once that no departure .ogg was found. By 1 s the door is shut at world y = 1 and
            // the truck is still at 0. Five seconds later the truck is partway up, and by 10 s it
            // rests at 25. The level changes only after another 10 s, and the vanilla engine
            // jingle never plays.
            Game.Start();
            var level = Level.Load();
            var truck = level.Truck.transform;
            Host.Run(1f);
            level.Screen.GotoNextLevel();
            Assert.Equal(0, LevelChanges);
            Assert.Equal(1, Game.Count("Departure .ogg not found"));
            Host.Run(1f);
            Assert.Equal(1f, level.Door.position.y, 3);
            Assert.Equal(0f, truck.position.y);
            Host.Run(5f);
            Assert.InRange(truck.position.y, 1f, 24f);
            Host.Run(4f);
            Assert.Equal(25f, truck.position.y, 3);
            Assert.Equal(0, LevelChanges);
            Host.Run(10f);
            Assert.Equal(1, LevelChanges);
            Assert.Equal(0, level.Screen.engineSoundsPlayed);
        }

        [Fact]
        public void The_vanilla_method_runs_outside_gameplay_for_clients_and_with_close_and_lift_off()
        {
            // In each case GotoNextLevel must change level at once: in the lobby, in a room as a
            // non-master client, and with both door close and lift turned off.
            foreach (var (cfg, scene, inRoom) in new[]
            {
                ("", "Lobby", false),
                ("", "Level", true),
                ("[AutoLeave]\nEnableAutoCloseDoor = false\nEnableAutoLift = false\n", "Level", false),
            })
            {
                Game.Start(cfg);
                PhotonNetwork.InRoom = inRoom;
                Level.Load(scene).Screen.GotoNextLevel();
                Assert.Equal(1, LevelChanges);
            }

            // With HostAuthoritative off, a non-master in a room runs the sequence itself, so no
            // level change has happened yet.
            Game.Start("[AutoLeave]\nHostAuthoritative = false\n");
            PhotonNetwork.InRoom = true;
            Level.Load().Screen.GotoNextLevel();
            Assert.Equal(0, LevelChanges);
        }

        [Fact]
        public void The_sequence_plays_the_jingle_once_unless_muted_and_changes_level_without_door_or_truck()
        {
            // A short lift and delay let the whole sequence finish inside the 5 s run.
            const string shortLeave = "[AutoLeave]\nTruckLiftDuration = 1\nDelayBeforeChangeLevel = 1\n";
            Game.Start(shortLeave + "[Sound]\nSuppressVanillaEngineStartSound = false\n");
            var level = Level.Load();
            level.Screen.GotoNextLevel();
            Host.Run(5f);
            // With the mute off, the vanilla jingle plays exactly once over the whole sequence.
            Assert.Equal(1, level.Screen.engineSoundsPlayed);
            Assert.Equal(1, LevelChanges);

            Game.Start(shortLeave);
            // The truck is destroyed and the screen sits outside the level, yet the level still
            // changes. The plug-in host stays at y = 0, so nothing is lifted in the truck's place.
            Object.Destroy(Level.Load().Truck.gameObject);
            new GameObject("Screen").AddComponent<TruckScreenText>().GotoNextLevel();
            Host.Run(5f);
            Assert.Equal(1, LevelChanges);
            Assert.Equal(0f, Game.PluginHost.transform.position.y);
        }

        [Fact]
        public void The_door_is_found_by_its_names_and_closed_in_local_or_world_space()
        {
            // UseLocal closes the door in its parent's space: with the truck raised to y = 2, the
            // door ends at local y = 1, not world y = 1.
            Game.Start("[AutoLeave.DoorFallback]\nUseLocal = true\n");
            var level = Level.Load();
            level.Truck.transform.position = new Vector3(0f, 2f, 0f);
            level.Screen.GotoNextLevel();
            Host.Run(1f);
            Assert.Equal(1f, level.Door.localPosition.y, 3);

            Game.Start();
            level = Level.Load();
            level.Truck.transform.position = new Vector3(0f, 2f, 0f);
            // Renamed and unparented, the door can only be found by its name. Without UseLocal it
            // closes to world y = 1.
            level.Door.name = "Truck_Door";
            level.Door.parent = null;
            level.Screen.GotoNextLevel();
            Host.Run(1f);
            Assert.Equal(1f, level.Door.position.y, 3);
        }

        [Fact]
        public void In_a_room_the_lift_is_sent_to_the_others_as_reliable_event_177()
        {
            // Height 10 and duration 2: after 4 s exactly one event has gone out, code 177 to the
            // others, reliable, carrying up and dur as floats. The master's own truck stands at
            // 10.
            Game.Start("[AutoLeave]\nTruckLiftHeight = 10\nTruckLiftDuration = 2\n");
            PhotonNetwork.InRoom = true;
            PhotonNetwork.IsMasterClient = true;
            var level = Level.Load();
            level.Screen.GotoNextLevel();
            Host.Run(4f);
            var sent = Assert.Single(PhotonNetwork.Outbox);
            Assert.Equal(177, sent.Code);
            Assert.Equal(ReceiverGroup.Others, sent.Options.Receivers);
            Assert.True(sent.SendOptions.Reliability);
            Assert.Equal(new Hashtable { { "up", 10f }, { "dur", 2f } }, (Hashtable)sent.Content);
            Assert.Equal(10f, level.Truck.transform.position.y, 3);
        }

        [Fact]
        public void A_received_lift_plays_the_sound_and_lifts_the_truck_while_a_gameplay_scene_is_loaded()
        {
            Game.Start();
            // No callback target exists before a level loads; the relay is registered only while a
            // gameplay scene is loaded.
            Assert.Empty(PhotonNetwork.CallbackTargets);
            var truck = Level.Load().Truck.transform;
            // Code 178 is ignored, so the truck stays at 0.
            PhotonNetwork.Receive(new EventData { Code = 178, CustomData = new Hashtable { { "up", 4f } } });
            Host.Run(1f);
            Assert.Equal(0f, truck.position.y);

            // up 4 over dur 1: half a second in, the truck is between 1 and 3; after that it rests
            // at 4.
            PhotonNetwork.Receive(new EventData { Code = 177, CustomData = new Hashtable { { "up", 4f }, { "dur", 1f } } });
            Host.Run(0.5f);
            Assert.InRange(truck.position.y, 1f, 3f);
            Host.Run(1f);
            Assert.Equal(4f, truck.position.y, 3);
            // An event with no data still lifts the truck, from 4 to 9, passing 5–8 after 1 s. So
            // a lift adds to the current height rather than moving to a fixed target.
            PhotonNetwork.Receive(new EventData { Code = 177 });
            Host.Run(1f);
            Assert.InRange(truck.position.y, 5f, 8f);
            Host.Run(1.5f);
            Assert.Equal(9f, truck.position.y, 3);
            // Two received lifts still log the missing .ogg only once.
            Assert.Equal(1, Game.Count("Departure .ogg not found"));

            // Loading the lobby removes the relay, and destroying the plug-in host in a gameplay
            // scene removes it too.
            Level.Load("Lobby");
            Assert.Empty(PhotonNetwork.CallbackTargets);
            Level.Load();
            Object.Destroy(Game.PluginHost);
            Assert.Empty(PhotonNetwork.CallbackTargets);
        }

        [Fact]
        public void A_frame_after_a_level_loads_the_door_gets_a_collider_unless_it_has_one()
        {
            Game.Start();
            var level = Level.Load();
            var window = new GameObject("Window");
            window.transform.parent = level.Door;
            // A Window child whose renderer sits above the door widens the door's new box
            // collider. The box is solid unless the cfg makes it a trigger.
            window.AddComponent<Renderer>().bounds = new Bounds(level.Door.position + new Vector3(0f, 2f, 0f), new Vector3(1f, 1f, 0.5f));
            Host.Frame(0.05f);
            var box = level.Door.GetComponent<BoxCollider>();
            Assert.Equal((new Vector3(0f, 0.625f, 0f), new Vector3(3f, 3.75f, 0.5f), false), (box.center, box.size, box.isTrigger));

            Game.Start("[DoorCollider]\nColliderIsTrigger = true\n");
            level = Level.Load();
            // A readable mesh on the door gets a convex MeshCollider, made a trigger here because
            // the cfg asks for it.
            var mesh = new Mesh { isReadable = true };
            level.Door.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            Host.Frame(0.05f);
            var meshCollider = level.Door.GetComponent<MeshCollider>();
            Assert.Same(mesh, meshCollider.sharedMesh);
            Assert.True(meshCollider.convex && meshCollider.isTrigger);

            Game.Start();
            level = Level.Load();
            // With no renderer and an unreadable mesh, the door falls back to a 1.5 × 2 × 0.2 box
            // at its centre. The departure that follows adds no second collider.
            Object.Destroy(level.Door.GetComponent<Renderer>());
            level.Door.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            Host.Frame(0.05f);
            Assert.Equal((Vector3.zero, new Vector3(1.5f, 2f, 0.2f)), (level.Door.GetComponent<BoxCollider>().center, level.Door.GetComponent<BoxCollider>().size));
            level.Screen.GotoNextLevel();
            Host.Frame(0.05f);
            Assert.Single(level.Door.GetComponentsInChildren<Collider>(true));
        }

        [Fact]
        public void The_departure_ogg_beside_the_plugin_plays_at_the_clamped_volume()
        {
            // The .ogg path is taken relative to the plug-in's folder. Volume 1.7 is clamped to 1,
            // and the loaded clip is mono, 8000 Hz and 0.25 s long.
            Game.Start("[Sound]\nDepartureOggFileName = data/truck_depart.ogg\nDepartureVolume = 1.7\n");
            Level.Load().Screen.GotoNextLevel();
            Host.Frame(0.05f);
            var audio = Game.PluginHost.GetComponent<AudioSource>();
            Assert.True(audio.isPlaying);
            Assert.Equal(1f, audio.volume);
            Assert.Equal((1, 8000, 0.25f), (audio.clip.channels, audio.clip.frequency, audio.clip.length));

            // A file that isn't Vorbis leaves the clip null and logs one audio load error.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "data", "bad.ogg"), "not vorbis");
            Game.Start("[Sound]\nDepartureOggFileName = data/bad.ogg\n");
            Level.Load().Screen.GotoNextLevel();
            Host.Frame(0.05f);
            Assert.Null(Game.PluginHost.GetComponent<AudioSource>().clip);
            Assert.Equal(1, Game.Count("Audio load error"));
        }
    }
}
