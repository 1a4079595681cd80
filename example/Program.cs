// The start: BepInEx loads the plug-in, the game builds a level and runs frames; then the crew
// leaves in the truck. It prints what the plug-in did.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            // The game and plug-in must exist before Load builds the level, and StartGame's kept
            // objects survive Load's scene change.
            Loader.StartGame();
            var level = Level.Load();
            // Three seconds at the default 0.05 s step gives ceil(60 - 0.001) = 60 frames of
            // Update calls and coroutine steps.
            Host.Run(3f);

            Console.WriteLine();
            foreach (var room in level.Rooms)
                Console.WriteLine($"Room {room.name,-16} Truck={room.Truck,-5} Extraction={room.Extraction,-5} Explored={room.Explored}");
            foreach (var point in level.Points)
                Console.WriteLine($"Point {point.transform.parent.name}/{point.name,-18} isLocked={point.isLocked,-5} activated={point.activated}");
            var director = level.Director;
            Console.WriteLine($"RoundDirector extractionPoints={director.extractionPoints} list=[{string.Join(", ", director.extractionPointList.Select(go => go.transform.parent.name + "/" + go.name))}]");
            // GetComponent gives null when the door has no BoxCollider, and the conditional below
            // tests it through Unity's bool conversion.
            var collider = level.Door.GetComponent<BoxCollider>();
            Console.WriteLine(collider ? $"Truck door collider: BoxCollider center={collider.center} size={collider.size}" : "Truck door collider: none");

            Console.WriteLine();
            Console.WriteLine("The crew leaves: TruckScreenText.GotoNextLevel()");
            var runManager = RunManager.instance;
            var truck = level.Truck.transform;
            level.Screen.GotoNextLevel();
            // This runs one second of frames at a time until RunManager counts a level change, and
            // gives up after 60 seconds.
            for (int second = 1; runManager.levelChanges == 0 && second <= 60; second++)
            {
                Host.Run(1f);
                Console.WriteLine($"  t={second,2}s door y={level.Door.position.y:F2} truck y={truck.position.y:F2}");
            }
            // engineSoundsPlayed counts calls to both EngineStartSound and EngineStartRPC.
            Console.WriteLine($"Level changed {runManager.levelChanges} time(s); the active scene is now '{SceneManager.GetActiveScene().name}'. Engine jingles played: {level.Screen.engineSoundsPlayed}.");
        }
    }
}
