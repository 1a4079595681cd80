// Stand-in for the game that loads the plug-in: only the classes and members that src/ reaches,
// each doing the plain work its name says. The methods that the plug-in patches are kept from
// inlining, so that a patch is seen by every caller.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

public class RoomVolume : MonoBehaviour
{
    public bool Truck;
    public bool Extraction;
    public bool Explored;

    public void SetExplored() => Explored = true;
}

public class ExtractionPoint : MonoBehaviour
{
    public bool isLocked;
    public GameObject extractionArea;
    public int haulGoal;
    public bool activated;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HaulGoalSet(int value) => haulGoal = value;

    /// <summary>What the point's button does: the point starts taking the haul.</summary>
    public void Activate() => activated = true;
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public int haulGoal;
    public int extractionPoints;
    public List<GameObject> extractionPointList = new List<GameObject>();

    private void Awake() => instance = this;
}

public class LevelGenerator : MonoBehaviour
{
    public enum LevelState { Load, Tiles, Rooms, Generated }

    public static LevelGenerator Instance;
    public LevelState State;

    private void Awake() => Instance = this;
}

/// <summary>Kept across levels; ChangeLevel counts the change and loads the next level's scene.</summary>
public class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { Normal, RunLevel, Shop, Lobby }

    public static RunManager instance;
    public int levelChanges;
    public string nextLevelScene = "Level";

    private void Awake() { instance = this; DontDestroyOnLoad(gameObject); }

    public void ChangeLevel(bool resetProgression, bool _useSaveFile, ChangeLevelType _changeLevelType)
    {
        levelChanges++;
        SceneManager.LoadScene(nextLevelScene);
    }
}

public static class SemiFunc
{
    public static bool RunIsShop() => SceneManager.GetActiveScene().name.Contains("Shop");
    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
}

public class TruckScreenText : MonoBehaviour
{
    public int engineSoundsPlayed;

    /// <summary>Vanilla: the engine starts and the level changes at once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GotoNextLevel()
    {
        EngineStartSound();
        RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Normal);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EngineStartSound() => engineSoundsPlayed++;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EngineStartRPC(PhotonMessageInfo info) => engineSoundsPlayed++;
}

/// <summary>Its collider list is set up by the game some frames after spawning; until then Update and
/// OverrideTimersTick throw NullReferenceException, and an empty list makes Update throw out of range.</summary>
public class PhysGrabObject : MonoBehaviour
{
    public List<Collider> colliders;
    public float overrideTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OverrideTimersTick()
    {
        overrideTimer = Mathf.Max(0f, overrideTimer - Time.deltaTime);
        foreach (var c in colliders) c.isTrigger = overrideTimer > 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        var main = colliders[0];
        if (main) OverrideTimersTick();
    }
}
