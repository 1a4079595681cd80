// The host's part, as BepInEx and the game do it: start the game with the plug-in loaded, and
// load a level scene with one level built in it.
using System.Collections.Generic;
using Alranix.TruckDropoffOnly;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Example
{
    public static class Loader
    {
        /// <summary>The menu scene, the run's RunManager, and BepInEx's kept manager object with the plug-in added.</summary>
        public static TruckDropoffOnly StartGame()
        {
            SceneManager.LoadScene("MainMenu");
            // AddComponent runs RunManager's Awake at once, which sets RunManager.instance and
            // keeps this object across later scene loads.
            new GameObject("Run Manager").AddComponent<RunManager>();
            var manager = new GameObject("BepInEx_Manager");
            // The object is kept before the plug-in is added, so Level.Load's LoadScene leaves the
            // plug-in alive, since it destroys every unkept root object.
            Object.DontDestroyOnLoad(manager);
            return manager.AddComponent<TruckDropoffOnly>();
        }
    }

    public class Level
    {
        public LevelGenerator Generator;
        public RoundDirector Director;
        public RoomVolume Truck;
        public ExtractionPoint TruckPoint;
        public TruckScreenText Screen;
        public Transform Door;
        public List<RoomVolume> Rooms = new List<RoomVolume>();
        public List<ExtractionPoint> Points = new List<ExtractionPoint>();

        /// <summary>Loads the scene and builds the level in it, as the game's level generator does.</summary>
        public static Level Load(string sceneName = "Level - Warehouse")
        {
            // The scene load comes first because it destroys the previous level's unkept objects;
            // everything created after it belongs to this level.
            SceneManager.LoadScene(sceneName);
            var level = new Level
            {
                Generator = new GameObject("Level Generator").AddComponent<LevelGenerator>(),
                Director = new GameObject("Round Director").AddComponent<RoundDirector>(),
            };
            // The value three matches the three AddPoint calls below (the truck console and one
            // point per room), and each of them is also added to extractionPointList.
            level.Director.haulGoal = 6000;
            level.Director.extractionPoints = 3;

            var truckRun = new GameObject("Truck Run");
            level.Truck = level.AddRoom(truckRun, truck: true, extraction: false);
            level.TruckPoint = level.AddPoint(truckRun, "Extractor Console", new Vector3(2f, 1f, -1f));
            level.Screen = Child(truckRun, "Truck Screen", new Vector3(1f, 1.5f, -2f)).AddComponent<TruckScreenText>();
            var doorParent = Child(truckRun, "Door", new Vector3(0f, 0f, 3f));
            // A parent at (0,0,3) plus a local (0,3.5,0) puts the door at world (0,3.5,3), where
            // its renderer bounds are centred.
            level.Door = Child(doorParent, "Truck Door", new Vector3(0f, 3.5f, 0f)).transform;
            level.Door.gameObject.AddComponent<Renderer>().bounds = new Bounds(level.Door.position, new Vector3(3f, 2.5f, 0.1f));

            // Each extraction room gets a point at local (0,0,2), so the kitchen point ends at
            // world (60,0,2) and the cellar point at (0,-8,92).
            foreach (var (name, at) in new[] { ("Room - Kitchen", new Vector3(60f, 0f, 0f)), ("Room - Cellar", new Vector3(0f, -8f, 90f)) })
            {
                var room = new GameObject(name);
                room.transform.position = at;
                level.AddRoom(room, truck: false, extraction: true);
                level.AddPoint(room, "Extraction Point", new Vector3(0f, 0f, 2f));
            }

            // The state is set only after every room and point exists, so code that checks for
            // Generated finds the full level.
            level.Generator.State = LevelGenerator.LevelState.Generated;
            return level;
        }

        private RoomVolume AddRoom(GameObject room, bool truck, bool extraction)
        {
            var rv = room.AddComponent<RoomVolume>();
            rv.Truck = truck;
            rv.Extraction = extraction;
            Rooms.Add(rv);
            return rv;
        }

        /// <summary>
        /// Director must be set before this runs, because the point's object joins its list; the
        /// point and its extraction area are siblings at one local position.
        /// </summary>
        private ExtractionPoint AddPoint(GameObject room, string name, Vector3 local)
        {
            var ep = Child(room, name, local).AddComponent<ExtractionPoint>();
            ep.extractionArea = Child(room, "Extraction Area", local);
            Points.Add(ep);
            Director.extractionPointList.Add(ep.gameObject);
            return ep;
        }

        /// <summary>
        /// The parent is set before localPosition because reparenting keeps the world position: the
        /// other way round, a local (0,3.5,0) under a parent at (0,0,3) would become (0,3.5,-3).
        /// </summary>
        private static GameObject Child(GameObject parent, string name, Vector3 local)
        {
            var go = new GameObject(name);
            go.transform.parent = parent.transform;
            go.transform.localPosition = local;
            return go;
        }
    }
}
