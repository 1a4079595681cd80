/*
 * Checks what the plug-in does to a loaded gameplay level: which rooms stay extraction rooms, how
 * the truck's extraction point is found, which points are locked or trimmed from the director's
 * list, and how a button on the truck is pressed. The Probe types record which method the plug-in
 * invoked and with what argument. Add and PointUnder build child objects under a room or
 * transform. Each test starts the game under its own .cfg text, loads a scene and advances time
 * before reading room flags, point locks and the director's list.
 */
using System;
using Example;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>
    /// got holds what the last invoked probe method recorded; calls is raised only by FlakyProbe's
    /// Press.
    /// </summary>
    public class Probe : MonoBehaviour { public object got; public int calls; }
    /// <summary>
    /// Throws on the first Press, so the test can see that a failed press is tried again.
    /// </summary>
    public class FlakyProbe : Probe { private void Press() { if (++calls == 1) throw new InvalidOperationException("not ready"); } }
    /// <summary>
    /// Offers both Activate and Press; got shows which of the two the plug-in chose.
    /// </summary>
    public class OrderProbe : Probe { private void Activate() => got = "Activate"; private void Press() => got = "Press"; }
    public class BoolProbe : Probe { private void TurnOn(bool on) => got = on; }
    public class ObjectProbe : Probe { private void Use(GameObject go) => got = go; }
    public class ComponentProbe : Probe { private void OnInteract(Component c) => got = c; }
    /// <summary>
    /// Has no method to call, only a pressed flag, so it covers the fallback of setting a flag.
    /// </summary>
    public class TerminalScreen : MonoBehaviour { public bool pressed; }

    public class LevelTests
    {
        /// <summary>
        /// Makes a named child object under room and returns the added component, so a test can
        /// place a probe or point anywhere in the hierarchy.
        /// </summary>
        private static T Add<T>(Component room, string name) where T : Component
        {
            var go = new GameObject(name);
            go.transform.parent = room.transform;
            return go.AddComponent<T>();
        }

        /// <summary>An extraction point under a chain of depth plain objects below top.</summary>
        private static ExtractionPoint PointUnder(Transform top, int depth)
        {
            // Depth 2 gives top → Part → Part → Point, so the point ends depth + 1 levels below
            // top.
            for (int i = 0; i < depth; i++) top = Add<Transform>(top, "Part");
            return Add<ExtractionPoint>(top, "Point");
        }

        [Fact]
        public void Truck_rooms_become_the_only_extraction_rooms_once_generated_and_stay_so()
        {
            Game.Start();
            var level = Level.Load();
            var kitchen = level.Rooms[1];
            // While generation is only at Rooms, nothing changes: after 1.2 s the kitchen is still
            // an extraction room and the truck isn't. Once Generated, within 1 s the truck alone
            // is extraction and explored, and a later change to the kitchen is undone within
            // another second.
            level.Generator.State = LevelGenerator.LevelState.Rooms;
            Host.Run(1.2f);
            Assert.False(level.Truck.Extraction);
            Assert.True(kitchen.Extraction);

            level.Generator.State = LevelGenerator.LevelState.Generated;
            Host.Run(1f);
            Assert.True(level.Truck.Extraction && level.Truck.Explored);
            Assert.False(kitchen.Extraction || kitchen.Explored || level.Rooms[2].Extraction);

            kitchen.Extraction = true;
            Host.Run(1f);
            Assert.False(kitchen.Extraction);
        }

        [Fact]
        public void Extraction_settings_keep_the_other_rooms_or_space_out_or_stop_the_reapply()
        {
            // With non-truck rooms kept, every room ends up both extraction and explored.
            Game.Start("[General]\nDisableNonTruckExtractionRooms = false\n");
            var level = Level.Load();
            Host.Run(1f);
            Assert.All(level.Rooms, room => Assert.True(room.Extraction && room.Explored));

            Game.Start("[General]\nEnforceIntervalSeconds = 3\n");
            level = Level.Load();
            Host.Run(1f);
            level.Rooms[1].Extraction = true;
            // Interval 3: the change made at 1 s is still there 1.5 s later and gone 3 s after it
            // was made.
            Host.Run(1.5f);
            Assert.True(level.Rooms[1].Extraction);
            Host.Run(1.5f);
            Assert.False(level.Rooms[1].Extraction);

            // Continuous enforcement off: the change survives 2 s.
            Game.Start("[General]\nEnforceContinuously = false\n");
            level = Level.Load();
            Host.Run(1f);
            level.Rooms[1].Extraction = true;
            Host.Run(2f);
            Assert.True(level.Rooms[1].Extraction);
        }

        [Fact]
        public void Nothing_changes_in_lobby_menu_title_or_shop_scenes_and_each_new_level_is_applied_afresh()
        {
            Game.Start();
            foreach (var scene in new[] { "Lobby", "Main Menu", "Title Screen", "Shop" })
            {
                var skipped = Level.Load(scene);
                Host.Run(1.2f);
                // In each skipped scene the truck room, the truck point, the other points' locks
                // and the director's count of 3 all stay as loaded.
                Assert.False(skipped.Truck.Extraction || skipped.TruckPoint.activated || skipped.Points[1].isLocked);
                Assert.Equal(3, skipped.Director.extractionPoints);
            }
            // Two gameplay loads in a row each log the applied message, so the first level does
            // not stop the second from being applied.
            Level.Load();
            Host.Run(1.2f);
            var second = Level.Load("Level - Arctic");
            Host.Run(1.2f);
            Assert.True(second.Truck.Extraction);
            Assert.Equal(2, Game.Count("TruckDropoffOnly applied."));

            // With SkipAllChangesOnShop off, the shop is treated like a level.
            Game.Start("[Mode]\nSkipAllChangesOnShop = false\n");
            var shop = Level.Load("Shop");
            Host.Run(1f);
            Assert.True(shop.Truck.Extraction);
        }

        [Fact]
        public void One_extractor_round_keeps_only_the_truck_points_in_the_list()
        {
            Game.Start();
            var level = Level.Load();
            // A null entry and a non-point object are added; the trim drops them along with the
            // other points, leaving only the truck point and a count of 1.
            level.Director.extractionPointList.Add(null);
            level.Director.extractionPointList.Add(new GameObject("Not a point"));
            Host.Run(1f);
            Assert.Equal(1, level.Director.extractionPoints);
            Assert.Equal(new[] { level.TruckPoint.gameObject }, level.Director.extractionPointList);
        }

        [Fact]
        public void Other_points_are_locked_and_the_truck_point_unlocked()
        {
            Game.Start();
            var level = Level.Load();
            level.TruckPoint.isLocked = true;
            Host.Run(1f);
            Assert.False(level.TruckPoint.isLocked);
            Assert.True(level.Points[1].isLocked && level.Points[2].isLocked);
        }

        [Fact]
        public void Without_an_identified_truck_point_nothing_is_locked_or_trimmed()
        {
            Game.Start();
            var level = Level.Load();
            // With no truck point, the count still drops to 1, but the list keeps all 3 entries
            // and nothing is locked.
            Object.Destroy(level.TruckPoint.gameObject);
            Host.Run(1f);
            Assert.Equal(1, level.Director.extractionPoints);
            Assert.Equal(3, level.Director.extractionPointList.Count);
            Assert.False(level.Points[1].isLocked || level.Points[2].isLocked);
        }

        [Fact]
        public void Truck_point_is_found_by_room_then_name_hint_then_distance_then_as_the_lone_point()
        {
            Game.Start();
            var level = Level.Load();
            // The truck's area is moved to Points[1], so the room match picks that point. The old
            // truck point, now without an area, is also left unlocked, and only Points[2] is
            // locked.
            level.Points[1].extractionArea = level.TruckPoint.extractionArea;
            level.TruckPoint.extractionArea = null;
            Host.Run(1f);
            Assert.False(level.TruckPoint.isLocked || level.Points[1].isLocked);
            Assert.True(level.Points[2].isLocked);

            Game.Start();
            level = Level.Load();
            Object.Destroy(level.TruckPoint.gameObject);
            var bay = new GameObject("Loading TruckBay");
            bay.transform.position = new Vector3(500f, 0f, 0f);
            // The bay's name holds the TruckBay hint, at x = 500. The point seven levels below it
            // is found; the one eight levels below is not, and is locked like Points[1].
            var seen = PointUnder(bay.transform, 6);
            var tooDeep = PointUnder(bay.transform, 7);
            Host.Run(1f);
            Assert.False(seen.isLocked);
            Assert.True(tooDeep.isLocked && level.Points[1].isLocked);

            Game.Start("[General]\nTruckExtractorMaxDistance = 0\n");
            level = Level.Load();
            Object.Destroy(level.TruckPoint.gameObject);
            // With TruckExtractorMaxDistance = 0 and the kitchen moved to x = 2, Points[1] is
            // chosen and Points[2] locked.
            level.Rooms[1].transform.position = new Vector3(2f, 0f, 0f);
            Host.Run(1f);
            Assert.False(level.Points[1].isLocked);
            Assert.True(level.Points[2].isLocked);

            Game.Start();
            level = Level.Load();
            Object.Destroy(level.TruckPoint.gameObject);
            // With one point left and no other match, it is taken as the truck point, unlocked and
            // kept alone in the list.
            Object.Destroy(level.Points[2].gameObject);
            level.Points[1].isLocked = true;
            Host.Run(1f);
            Assert.False(level.Points[1].isLocked);
            Assert.Equal(new[] { level.Points[1].gameObject }, level.Director.extractionPointList);
        }

        [Fact]
        public void The_truck_button_is_pressed_once_a_level_by_the_host_and_retried_after_a_throw()
        {
            Game.Start();
            var level = Level.Load();
            // Press throws the first time; by 3 s it has been called twice, and the truck point is
            // activated with one log line.
            var flaky = Add<FlakyProbe>(level.Truck, "Button");
            Host.Run(3f);
            Assert.True(level.TruckPoint.activated);
            Assert.Equal(1, Game.Count("AutoActivate: triggered ExtractionPoint"));
            Assert.Equal(2, flaky.calls);

            Game.Start();
            // In a room the press waits for the master client: nothing happens while a client, and
            // it is done within a second of becoming master.
            PhotonNetwork.InRoom = true;
            level = Level.Load();
            Host.Run(1f);
            Assert.False(level.TruckPoint.activated);
            PhotonNetwork.IsMasterClient = true;
            Host.Run(1f);
            Assert.True(level.TruckPoint.activated);
        }

        [Fact]
        public void Button_behaviours_get_the_first_listed_method_in_any_accepted_form_else_a_flag()
        {
            Game.Start("[General]\nDisableNonTruckExtractionRooms = false\n");
            var level = Level.Load();
            // Behaviours named Switch A–D and Screen Mount on the truck are pressed. OrderProbe
            // gets Press over Activate; a bool parameter gets true, a GameObject parameter its own
            // object and a Component parameter the component itself. TerminalScreen's flag is set.
            // Lamp, and a Switch in another room, are left alone.
            var order = Add<OrderProbe>(level.Truck, "Switch A");
            var withBool = Add<BoolProbe>(level.Truck, "Switch B");
            var withObject = Add<ObjectProbe>(level.Truck, "Switch C");
            var withComponent = Add<ComponentProbe>(level.Truck, "Switch D");
            var byTypeName = Add<TerminalScreen>(level.Truck, "Screen Mount");
            var unnamed = Add<OrderProbe>(level.Truck, "Lamp");
            var elsewhere = Add<OrderProbe>(level.Rooms[1], "Switch E");
            Host.Run(1f);
            Assert.Equal("Press", order.got);
            Assert.Equal(true, withBool.got);
            Assert.Same(withObject.gameObject, withObject.got);
            Assert.Same(withComponent, withComponent.got);
            Assert.True(byTypeName.pressed);
            Assert.Null(unnamed.got);
            Assert.Null(elsewhere.got);
        }
    }
}
