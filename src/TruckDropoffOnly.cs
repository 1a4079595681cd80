/*
 * Makes every gameplay level use the truck as its only extraction drop-off, and replaces the
 * truck's leave step with a sequence that closes the door, lifts the truck and changes level.
 * Awake reads the config, builds a persistent host object for audio and TruckLiftRelay, hooks
 * scene loads, applies the Harmony patches and starts EnforceLoop. Once the LevelGenerator reports
 * Generated, that loop repeatedly turns Extraction on for truck RoomVolumes and off for others,
 * trims the RoundDirector's extraction list to truck points, locks the other ExtractionPoints,
 * marks extraction rooms explored and reflectively presses matching buttons. Scene loads reset the
 * per-level state (_appliedForThisLevel, _pressedButtons). HandleTruckGotoNextLevel starts
 * LeaveSequenceCoroutine, which plays an optional .ogg, closes the door, requests a lift and
 * finally calls RunManager.ChangeLevel.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace Alranix.TruckDropoffOnly
{
    /// <summary>
    /// BepInEx creates the plugin from this attribute, and Patch also uses the GUID as the Harmony
    /// id, so UnpatchSelf removes only the patches made under that id.
    /// </summary>
    [BepInPlugin(PLUGIN_GUID, PLUGIN_NAME, PLUGIN_VERSION)]
    public class TruckDropoffOnly : BaseUnityPlugin
    {
        public const string PLUGIN_GUID = "Alranix.TruckDropoffOnly";
        public const string PLUGIN_NAME = "TruckDropoffOnly";
        public const string PLUGIN_VERSION = "1.5.2";

        // ====== Config ======
        // Core behavior
        private ConfigEntry<bool> _forceSingleExtractor;
        private ConfigEntry<bool> _lockNonTruckExtractors;
        private ConfigEntry<bool> _skipAllChangesOnShop;
        private ConfigEntry<bool> _disableNonTruckExtractions;
        private ConfigEntry<bool> _enforceContinuously;
        /// <summary>
        /// Floored at 0.1 s in EnforceLoop and only used while EnforceContinuously is on; otherwise
        /// the loop polls every 0.5 s.
        /// </summary>
        private ConfigEntry<float> _enforceIntervalSeconds;
        private ConfigEntry<bool> _forceExploreExtractionRooms;
        /// <summary>
        /// Read through SplitList, so ',' and '|' separate entries as well as ';'; each hint is a
        /// case-insensitive substring test on an ExtractionPoint and up to seven of its ancestors.
        /// </summary>
        private ConfigEntry<string> _truckExtractorNameHints;
        /// <summary>
        /// Floored at 3 m in IdentifyTruckExtractionPoints, so a setting of 1 still searches a 3 m
        /// radius.
        /// </summary>
        private ConfigEntry<float> _truckExtractorMaxDistance;

        // Auto-activate the truck's button/console
        private ConfigEntry<bool> _autoActivateExtractorButtons;
        private ConfigEntry<bool> _onlyHostActivatesButtons;
        private ConfigEntry<string> _buttonNameContains;
        /// <summary>
        /// Each name is tried in order with four signatures: no arguments, (bool true),
        /// (GameObject) and (Component).
        /// </summary>
        private ConfigEntry<string> _buttonMethodNames;
        /// <summary>
        /// Only bool fields or writable bool properties qualify; these are set only when no listed
        /// method exists on the component.
        /// </summary>
        private ConfigEntry<string> _buttonFlagNames;

        // Auto-leave feature
        private ConfigEntry<bool> _enableAutoCloseOnLeave;
        private ConfigEntry<bool> _enableAutoLiftOnLeave;
        private ConfigEntry<float> _doorCloseWaitSeconds;
        internal ConfigEntry<string> _truckRootNameHint;
        private ConfigEntry<float> _truckLiftHeight;
        private ConfigEntry<float> _truckLiftDuration;
        private ConfigEntry<float> _preChangeLevelDelay;
        private ConfigEntry<bool> _onlyHostRunsSequence;

        // Fallback door move if no door controller mod present
        private ConfigEntry<bool> _fallbackCloseDoorIfNoController;
        private ConfigEntry<bool> _doorUseLocal;
        private ConfigEntry<float> _doorClosedY;
        private ConfigEntry<float> _doorCloseDuration;
        private ConfigEntry<string> _doorRootHint;
        private ConfigEntry<string> _doorParentName;
        private ConfigEntry<string> _doorName;

        // Door collider
        private ConfigEntry<bool> _ensureDoorCollider;
        private ConfigEntry<bool> _doorColliderIsTrigger;

        // Departure sound (add a .ogg next to this DLL)
        private ConfigEntry<string> _departureOggFileName;
        private ConfigEntry<float> _departureVolume;
        private ConfigEntry<bool> _suppressEngineStartSound;

        /// <summary>
        /// Assigned in Awake; the static Logger below reads through it, so it can only be used
        /// after Awake has run.
        /// </summary>
        internal static TruckDropoffOnly Instance { get; private set; }
        /// <summary>
        /// Hides the inherited instance Logger with a static one so static methods in this class
        /// can log to the plugin's source.
        /// </summary>
        internal static new BepInEx.Logging.ManualLogSource Logger => Instance._logger;
        /// <summary>
        /// Needed because the static Logger hides base.Logger by name; this forwards to the real
        /// BepInEx source.
        /// </summary>
        private BepInEx.Logging.ManualLogSource _logger => base.Logger;
        internal Harmony Harmony { get; set; }

        /// <summary>
        /// Inside this class it decides whether LeaveSequenceCoroutine calls the screen's
        /// EngineStartSound method; the custom .ogg plays either way.
        /// </summary>
        internal bool SuppressEngineStartSound => _suppressEngineStartSound.Value;

        /// <summary>
        /// Lives on the persistent host object created in Awake, not on the plugin's own
        /// GameObject.
        /// </summary>
        private AudioSource _audioSource;

        // Track applied per level load
        private bool _appliedForThisLevel = false;
        /// <summary>
        /// Never reset, so the missing-.ogg message is logged at most once per session.
        /// </summary>
        private bool _loggedMissingClip = false;

        // Track already pressed buttons (avoid spamming actions)
        private readonly HashSet<int> _pressedButtons = new HashSet<int>();

        private void Awake()
        {
            Instance = this;

            // Detaches the plugin object to the scene root and hides it from the hierarchy and
            // from saving.
            gameObject.transform.parent = null;
            gameObject.hideFlags = HideFlags.HideAndDontSave;

            // Config
            _forceSingleExtractor = Config.Bind("Mode", "ForceSingleExtractor", true,
                "Rounds behave as if there is exactly one extractor. Items only need to be brought to the truck.");
            // Config.Bind reads or creates each entry in the plugin's config file; the section and
            // key strings form the stored identity, so renaming one starts a fresh entry with the
            // default.
            _lockNonTruckExtractors = Config.Bind("Mode", "LockNonTruckExtractors", true,
                "Non-truck ExtractionPoint consoles are locked and show 'LOCKED'. Truck stays unlocked.");
            _skipAllChangesOnShop = Config.Bind("Mode", "SkipAllChangesOnShop", true,
                "Shop level stays vanilla (prevents purchases from breaking).");
            _disableNonTruckExtractions = Config.Bind("General", "DisableNonTruckExtractionRooms", true,
                "Turn OFF Extraction on any RoomVolume that is not the Truck.");
            _enforceContinuously = Config.Bind("General", "EnforceContinuously", true,
                "Re-apply truck-only extraction periodically.");
            _enforceIntervalSeconds = Config.Bind("General", "EnforceIntervalSeconds", 1.0f,
                "How often (seconds) to re-apply when EnforceContinuously is true.");
            _forceExploreExtractionRooms = Config.Bind("General", "ForceExploreExtractionRooms", true,
                "Call SetExplored() on all Extraction rooms so tally works cleanly.");
            _truckExtractorNameHints = Config.Bind("General", "TruckExtractorNameHints",
                "Truck;Truck Run;TruckRoom;Truck_Bay;TruckBay;TruckArea",
                "Semicolon-separated name hints used on parents to identify the truck extractor if no RoomVolume.Truck is set.");
            _truckExtractorMaxDistance = Config.Bind("General", "TruckExtractorMaxDistance", 40f,
                "If name/flags are ambiguous, an ExtractionPoint within this many meters of the truck root is treated as the truck extractor.");

            _autoActivateExtractorButtons = Config.Bind("General", "AutoActivateExtractorButtons", true,
                "Auto-press/activate extractor consoles/buttons under TRUCK extraction volumes only.");
            _onlyHostActivatesButtons = Config.Bind("General", "OnlyHostActivatesButtons", true,
                "Host/singleplayer only performs auto-activation to avoid duplicate presses.");
            // Matched as case-insensitive substrings against both the GameObject name and the
            // component's type name.
            _buttonNameContains = Config.Bind("General", "ButtonNameContains",
                "button;switch;console;terminal;extractor;panel",
                "Semicolon-separated substrings to detect button/console MonoBehaviours.");
            _buttonMethodNames = Config.Bind("General", "ButtonMethodNames",
                "Press;Activate;TurnOn;Toggle;Use;Interact;OnInteract",
                "Semicolon-separated method names to try (0-arg / (bool) / (GameObject)/(Component)).");
            _buttonFlagNames = Config.Bind("General", "ButtonFlagNames",
                "activated;active;isActive;on;enabled;open;pressed",
                "Semicolon-separated boolean fields/properties to set true as a fallback.");

            _enableAutoCloseOnLeave = Config.Bind("AutoLeave", "EnableAutoCloseDoor", true, "Auto close truck door when leaving.");
            _enableAutoLiftOnLeave = Config.Bind("AutoLeave", "EnableAutoLift", true, "Lift the truck upwards when leaving.");
            _doorCloseWaitSeconds = Config.Bind("AutoLeave", "DoorCloseExtraWait", 0.6f, "Extra wait after requesting close (seconds).");
            _truckRootNameHint = Config.Bind("AutoLeave", "TruckRootNameHint", "Truck Run", "Root GameObject name that contains the truck.");
            // Height and duration go to TruckLiftRelay.RequestLift; the duration is also how long
            // the leave sequence waits (min 0.01 s).
            _truckLiftHeight = Config.Bind("AutoLeave", "TruckLiftHeight", 25f, "Meters to lift the truck upwards.");
            _truckLiftDuration = Config.Bind("AutoLeave", "TruckLiftDuration", 8f, "Seconds to lift the truck.");
            _preChangeLevelDelay = Config.Bind("AutoLeave", "DelayBeforeChangeLevel", 8f, "Seconds to wait before changing level.");
            _onlyHostRunsSequence = Config.Bind("AutoLeave", "HostAuthoritative", true, "Only host triggers leave sequence; visuals synced.");

            _fallbackCloseDoorIfNoController = Config.Bind("AutoLeave.DoorFallback", "EnableFallbackClose", true,
                "If TruckDoorController mod isn't installed, move door Y directly.");
            _doorUseLocal = Config.Bind("AutoLeave.DoorFallback", "UseLocal", false, "Animate in local (true) or world (false) space.");
            // An absolute target Y in the space chosen by UseLocal, not an offset; only the Y
            // coordinate is animated.
            _doorClosedY = Config.Bind("AutoLeave.DoorFallback", "ClosedY", 1.0f, "Y coordinate when door is closed (fallback).");
            _doorCloseDuration = Config.Bind("AutoLeave.DoorFallback", "CloseDuration", 0.8f, "Seconds to roll the door down (fallback).");
            // Passed to GameObject.Find, which only returns active objects.
            _doorRootHint = Config.Bind("AutoLeave.DoorFallback", "RootHint", "Truck Run", "Top-level object name that contains the door.");
            _doorParentName = Config.Bind("AutoLeave.DoorFallback", "ParentName", "Door", "Parent object that holds the truck door.");
            _doorName = Config.Bind("AutoLeave.DoorFallback", "DoorName", "Truck Door", "Exact GameObject name for the truck door.");

            _ensureDoorCollider = Config.Bind("DoorCollider", "EnsureDoorCollider", true, "Add a collider to the truck door if missing.");
            _doorColliderIsTrigger = Config.Bind("DoorCollider", "ColliderIsTrigger", false, "Create collider as trigger.");

            _departureOggFileName = Config.Bind("Sound", "DepartureOggFileName", "truck_depart.ogg",
                "Filename of .ogg next to this DLL to play when truck departs.");
            // Clamped to 0..1 when the clip is played.
            _departureVolume = Config.Bind("Sound", "DepartureVolume", 0.85f,
                "Volume [0..1] for the departure sound.");

            _suppressEngineStartSound = Config.Bind("Sound", "SuppressVanillaEngineStartSound", true,
                "If true, mutes the base game's truck engine start jingle (EngineStartSound/EngineStartRPC).\n" +
                "This does NOT affect your custom departure .ogg.");

            // Persistent host for coroutines + audio
            var go = new GameObject("Alranix_TruckDropoffOnly_Host");
            // Keeps the audio source and TruckLiftRelay alive across scene changes, which matters
            // because the leave sequence ends in a level change.
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.DontSave;
            // Lift requests reach this component through the static TruckLiftRelay.RequestLift.
            go.AddComponent<TruckLiftRelay>();
            _audioSource = go.AddComponent<AudioSource>();
            _audioSource.playOnAwake = false;
            _audioSource.loop = false;
            // A spatialBlend of 0 plays the clip fully 2D, at the same volume wherever the
            // listener stands.
            _audioSource.spatialBlend = 0f;

            // Events
            SceneManager.sceneLoaded += OnSceneLoaded;

            Patch();
            // Runs on the plugin's own MonoBehaviour for its whole lifetime; the loop never exits.
            StartCoroutine(EnforceLoop());

            Logger.LogInfo($"{Info.Metadata.GUID} v{Info.Metadata.Version} loaded — Truck-only drop-off (SingleExtractor={_forceSingleExtractor.Value}).");
        }

        private void OnDestroy()
        {
            // Unhooks the scene handler so a destroyed plugin is not called on later loads.
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        // ---------- Patches ----------
        internal void Patch()
        {
            // Reuses an existing Harmony instance, so repeated Patch calls stay under one id.
            Harmony ??= new Harmony(Info.Metadata.GUID);

            // PatchAll(Type) applies only the Harmony attributes found on the given type, so each
            // patch class has to be listed here.
            Harmony.PatchAll(typeof(TruckDropoffOnly));
            Harmony.PatchAll(typeof(Patch_TruckScreenText_GotoNextLevel));
            Harmony.PatchAll(typeof(Patch_PhysGrabObject_SquelchNRE));
            Harmony.PatchAll(typeof(Patch_ExtractionPoint_HaulGoalSet_ForceSingle));

            Harmony.PatchAll(typeof(Patch_TruckScreenText_EngineStartSound_Mute));
            Harmony.PatchAll(typeof(Patch_TruckScreenText_EngineStartRPC_Mute));
        }

        internal void Unpatch()
        {
            // Null-conditional, so calling Unpatch before Patch does nothing.
            Harmony?.UnpatchSelf();
        }

        // ---------- Lifecycle ----------
        private void OnSceneLoaded(Scene s, LoadSceneMode m)
        {
            // Forces the next TryApply in the new scene to do the full first-time apply and log it
            // again.
            _appliedForThisLevel = false;
            _pressedButtons.Clear();

            // The door collider is added one frame after the load rather than inside the
            // sceneLoaded callback.
            if (IsGameplayScene() && _ensureDoorCollider.Value)
                StartCoroutine(EnsureDoorColliderNextFrame());
        }

        private IEnumerator EnsureDoorColliderNextFrame()
        {
            // Yielding null resumes on the next frame, giving the new scene's objects a frame to
            // set themselves up before the door is searched for.
            yield return null;
            EnsureDoorCollider();
        }

        internal static bool IsGameplayScene()
        {
            // Any active scene whose name contains Lobby, Menu, MainMenu or Title
            // (case-insensitive) counts as non-gameplay; an empty name also does. For example
            // "Level - Manor" passes, while "Main Menu" does not.
            var scene = SceneManager.GetActiveScene().name ?? string.Empty;
            if (string.IsNullOrEmpty(scene)) return false;
            if (scene.IndexOf("Lobby", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (scene.IndexOf("Menu", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (scene.IndexOf("MainMenu", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (scene.IndexOf("Title", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            return true;
        }

        private IEnumerator EnforceLoop()
        {
            while (true)
            {
                // Outside gameplay the flag is held false and the loop idles at 0.5 s, so
                // returning to a level triggers a fresh full apply.
                if (!IsGameplayScene())
                {
                    _appliedForThisLevel = false;
                    yield return new WaitForSeconds(0.5f);
                    continue;
                }

                TryApply();

                // For example an interval of 0.05 becomes 0.1 s. With EnforceContinuously off,
                // TryApply still runs every 0.5 s, but after the first apply it skips
                // ApplyTruckAsOnlyExtraction while still running the other steps.
                yield return new WaitForSeconds(_enforceContinuously.Value
                    ? Mathf.Max(0.1f, _enforceIntervalSeconds.Value)
                    : 0.5f);
            }
        }

        private void TryApply()
        {
            // In the shop nothing is touched, but the applied flag is left as it was.
            if (_skipAllChangesOnShop.Value && SemiFunc.RunIsShop()) return;

            LevelGenerator lg = SemiSafeFindLevelGenerator();
            // With no generator the flag is cleared so the next generated level gets a full apply.
            if (lg == null) { _appliedForThisLevel = false; return; }
            // Relies on enum order: nothing runs until the state is Generated or any later value.
            if (lg.State < LevelGenerator.LevelState.Generated) return;

            if (!_appliedForThisLevel)
            {
                int applied = ApplyTruckAsOnlyExtraction();
                // Zero changes still counts as applied; only the -1 returned when no RoomVolumes
                // exist yet leaves the flag false, so the next tick retries.
                if (applied >= 0)
                {
                    _appliedForThisLevel = true;
                    Logger.LogInfo($"TruckDropoffOnly applied. Truck volumes set as Extraction. DisabledOthers={_disableNonTruckExtractions.Value}");
                }
            }
            else if (_enforceContinuously.Value)
            {
                // Reapplied on every tick so volumes that other code flips back are corrected
                // again.
                ApplyTruckAsOnlyExtraction();
            }

            // Locking only happens together with single-extractor mode; LockNonTruckExtractors
            // alone has no effect.
            if (_forceSingleExtractor.Value)
            {
                ForceSingleExtractorRound();
                if (_lockNonTruckExtractors.Value) LockAllNonTruckExtractionPoints();
            }

            if (_forceExploreExtractionRooms.Value)
                ForceExploreAllExtractionRooms();

            if (_autoActivateExtractorButtons.Value)
                TryAutoActivateExtractorButtons(truckOnly: true);
        }

        // ---------- Core toggle ----------
        private int ApplyTruckAsOnlyExtraction()
        {
            // Counts flags actually flipped across both passes, e.g. one truck volume turned on
            // plus two non-truck volumes turned off returns 3.
            int changes = 0;
            var volumes = FindObjectsOfType<RoomVolume>();
            // -1 signals that the level has no RoomVolumes yet, which is distinct from "nothing
            // needed changing".
            if (volumes == null || volumes.Length == 0) return -1;

            foreach (var rv in volumes)
            {
                if (rv == null) continue;
                if (rv.Truck && !rv.Extraction) { rv.Extraction = true; changes++; }
            }

            // Without this pass, non-truck rooms keep any Extraction flag they already had, and
            // the truck becomes one extraction room among several.
            if (_disableNonTruckExtractions.Value)
            {
                foreach (var rv in volumes)
                {
                    if (rv == null) continue;
                    if (!rv.Truck && rv.Extraction) { rv.Extraction = false; changes++; }
                }
            }
            return changes;
        }

        private void ForceExploreAllExtractionRooms()
        {
            var volumes = FindObjectsOfType<RoomVolume>();
            if (volumes == null || volumes.Length == 0) return;
            // Runs after ApplyTruckAsOnlyExtraction in TryApply, so with
            // DisableNonTruckExtractionRooms on only truck volumes are marked explored; it repeats
            // on every tick.
            foreach (var rv in volumes)
                if (rv && rv.Extraction) rv.SetExplored();
        }

        // ---------- Auto-activate truck extractor button ----------
        private void TryAutoActivateExtractorButtons(bool truckOnly)
        {
            // Clients stop here when HostAuthoritative button mode is on, so only the master
            // client or a singleplayer game presses anything.
            if (_onlyHostActivatesButtons.Value && !SemiFunc.IsMasterClientOrSingleplayer())
                return;

            // The lists are re-split from config on every call, so edits take effect on the next
            // tick.
            var nameHints = SplitList(_buttonNameContains.Value);
            var methods = SplitList(_buttonMethodNames.Value);
            var flags = SplitList(_buttonFlagNames.Value);

            var volumes = FindObjectsOfType<RoomVolume>();
            if (volumes == null || volumes.Length == 0) return;

            foreach (var rv in volumes)
            {
                if (!rv || !rv.Extraction) continue;
                if (truckOnly && !rv.Truck) continue;

                // The true argument includes inactive children, so buttons on disabled objects
                // under the volume are tried too.
                var mbs = rv.transform.GetComponentsInChildren<MonoBehaviour>(true);
                foreach (var mb in mbs)
                {
                    if (!mb) continue;
                    var go = mb.gameObject;
                    int id = go.GetInstanceID();
                    if (_pressedButtons.Contains(id)) continue;

                    string objName = go.name ?? string.Empty;
                    string typeName = mb.GetType().Name ?? string.Empty;

                    bool nameHit = MatchesAny(objName, nameHints) || MatchesAny(typeName, nameHints);
                    if (!nameHit) continue;

                    bool did = false;

                    try
                    {
                        // Short-circuits: flags are only set when no listed method was found and
                        // invoked.
                        did = TryInvokeActivation(mb, methods)
                           || TrySetFlagTrue(mb, flags);
                    }
                    catch (Exception ex)
                    {
                        // Exceptions thrown by an invoked method arrive wrapped by reflection;
                        // they are only logged at debug level, and the object is not recorded, so
                        // it is retried on the next tick.
                        Logger.LogDebug($"AutoActivate: {typeName}('{objName}') threw: {ex.Message}");
                    }

                    if (did)
                    {
                        _pressedButtons.Add(id);
                        Logger.LogInfo($"AutoActivate: triggered {typeName} on \"{objName}\"");
                    }
                }
            }
        }

        /// <summary>
        /// Splits on ';', ',' or '|', trims the pieces and drops empty ones; e.g. " Truck; Truck
        /// Run ,|Bay " gives ["Truck","Truck Run","Bay"]. Null or whitespace input gives an empty
        /// array.
        /// </summary>
        private static string[] SplitList(string s) =>
            string.IsNullOrWhiteSpace(s) ? Array.Empty<string>() :
            s.Split(new[] { ';', ',', '|' }, StringSplitOptions.RemoveEmptyEntries)
             .Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();

        /// <summary>
        /// Case-insensitive substring test that succeeds on the first needle found; an empty needle
        /// list always fails. hay must not be null, which callers ensure with ?? string.Empty.
        /// </summary>
        private static bool MatchesAny(string hay, string[] needles)
        {
            if (needles == null || needles.Length == 0) return false;
            foreach (var n in needles)
                if (hay.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// For each listed name, tries the four signatures in a fixed order and invokes the first
        /// exact parameter match it finds, searching public and non-public instance methods, then
        /// returns true.
        /// </summary>
        private static bool TryInvokeActivation(MonoBehaviour mb, string[] methodNames)
        {
            if (methodNames == null || methodNames.Length == 0) return false;
            var t = mb.GetType();

            foreach (var name in methodNames)
            {
                var m0 = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (m0 != null) { m0.Invoke(mb, null); return true; }

                var mb0 = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(bool) }, null);
                if (mb0 != null) { mb0.Invoke(mb, new object[] { true }); return true; }

                var mgo = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(GameObject) }, null);
                if (mgo != null) { mgo.Invoke(mb, new object[] { mb.gameObject }); return true; }

                var mcmp = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Component) }, null);
                if (mcmp != null) { mcmp.Invoke(mb, new object[] { mb }); return true; }
            }

            // A parameterless Interact is tried even when it is not listed, but only when the list
            // is non-empty, because an empty list returns at the top.
            var interact = t.GetMethod("Interact", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (interact != null) { interact.Invoke(mb, null); return true; }

            return false;
        }

        /// <summary>
        /// For each name, a bool field is checked before a bool property, and the first hit is set
        /// to true.
        /// </summary>
        private static bool TrySetFlagTrue(MonoBehaviour mb, string[] flagNames)
        {
            if (flagNames == null || flagNames.Length == 0) return false;
            var t = mb.GetType();
            foreach (var n in flagNames)
            {
                var f = t.GetField(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null && f.FieldType == typeof(bool)) { f.SetValue(mb, true); return true; }

                var p = t.GetProperty(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (p != null && p.PropertyType == typeof(bool) && p.CanWrite) { p.SetValue(mb, true); return true; }
            }
            return false;
        }

        // ---------- Online hardening ----------
        private LevelGenerator SemiSafeFindLevelGenerator()
        {
            // Falls back to a scene search only when reading LevelGenerator.Instance throws; a
            // plain null result is returned as is.
            try { return LevelGenerator.Instance; }
            catch { return FindObjectOfType<LevelGenerator>(); }
        }

        /// <summary>
        /// Runs every frame to keep the applied flag false outside gameplay or while no generator
        /// exists, so the next TryApply after a new level is generated does the full apply.
        /// </summary>
        private void Update()
        {
            if (!IsGameplayScene())
            {
                _appliedForThisLevel = false;
                return;
            }

            var lg = SemiSafeFindLevelGenerator();
            if (lg == null) _appliedForThisLevel = false;
        }

        private void ForceSingleExtractorRound()
        {
            try
            {
                var rd = RoundDirector.instance;
                if (rd == null) return;

                // Reads the private field by name through AccessTools; the (int) unboxing throws
                // if the field is not an int, and that case is caught and logged below.
                var epField = AccessTools.Field(rd.GetType(), "extractionPoints");
                if (epField != null)
                {
                    var current = (int)epField.GetValue(rd);
                    if (current != 1)
                    {
                        epField.SetValue(rd, 1);
                        Logger.LogDebug("Forced RoundDirector.extractionPoints = 1");
                    }
                }

                var truckSet = IdentifyTruckExtractionPoints(out bool foundAny);
                // Without a positive identification the list is left untouched rather than trimmed
                // to nothing.
                if (!foundAny) { Logger.LogDebug("Could not positively identify truck extractor; not trimming list."); return; }

                var listField = AccessTools.Field(rd.GetType(), "extractionPointList");
                // Only lists with two or more entries are trimmed. The director's own list is
                // edited in place, dropping destroyed entries, entries without an ExtractionPoint
                // and non-truck points, e.g. [truck, roomA, roomB] becomes [truck].
                if (listField != null && listField.GetValue(rd) is List<GameObject> list && list.Count > 1)
                {
                    var truckHash = new HashSet<ExtractionPoint>(truckSet);
                    list.RemoveAll(go =>
                    {
                        if (!go) return true;
                        var ep = go.GetComponent<ExtractionPoint>();
                        return !ep || !truckHash.Contains(ep);
                    });
                    Logger.LogDebug($"Trimmed RoundDirector.extractionPointList to {list.Count} truck EP(s).");
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug("ForceSingleExtractorRound error: " + ex.Message);
            }
        }

        private void LockAllNonTruckExtractionPoints()
        {
            try
            {
                // The true argument includes inactive ExtractionPoints, so hidden extractors are
                // locked too.
                var eps = FindObjectsOfType<ExtractionPoint>(true);
                if (eps == null || eps.Length == 0) return;

                var truckSet = IdentifyTruckExtractionPoints(out bool found);
                if (!found)
                {
                    // If no truck point is found, no locks are set, so that the level is not left
                    // with every extractor locked.
                    Logger.LogDebug("No truck EP positively identified. Skipping locks to avoid bricking the level.");
                    return;
                }

                var truckHash = new HashSet<ExtractionPoint>(truckSet);
                foreach (var ep in eps)
                {
                    if (!ep) continue;
                    bool isTruck = truckHash.Contains(ep);
                    // Written both ways on every tick, so a truck extractor locked earlier is
                    // unlocked again.
                    ep.isLocked = !isTruck;
                }

                Logger.LogDebug($"Locked {eps.Count(ep => ep && !truckHash.Contains(ep))} non-truck extractor(s); unlocked {truckHash.Count} truck extractor(s).");
            }
            catch (Exception ex)
            {
                Logger.LogDebug("LockAllNonTruckExtractionPoints error: " + ex.Message);
            }
        }

        /// <summary>
        /// Tries four tiers in order and returns the first non-empty one: points whose RoomVolume
        /// parent has Truck set, points with a name hint on themselves or their ancestors, points
        /// within range of the truck root, and finally the level's only point. If every tier fails,
        /// foundAny stays false and the result is empty.
        /// </summary>
        private IEnumerable<ExtractionPoint> IdentifyTruckExtractionPoints(out bool foundAny)
        {
            foundAny = false;
            var all = FindObjectsOfType<ExtractionPoint>(true);
            if (all == null || all.Length == 0) return Array.Empty<ExtractionPoint>();

            var list = new List<ExtractionPoint>();
            foreach (var ep in all)
            {
                try
                {
                    if (!ep) continue;
                    RoomVolume rv = null;
                    // The volume above the extraction area is preferred, then the one above the
                    // point itself; GetComponentInParent also checks the object it starts from.
                    if (ep.extractionArea) rv = ep.extractionArea.GetComponentInParent<RoomVolume>();
                    if (!rv) rv = ep.GetComponentInParent<RoomVolume>();
                    if (rv && rv.Truck) list.Add(ep);
                }
                catch { }
            }

            if (list.Count > 0)
            {
                foundAny = true;
                return list;
            }

            var hints = SplitList(_truckExtractorNameHints.Value);
            var nameHit = all
                .Where(ep => ep && HasTruckNameHint(ep.transform, hints))
                .ToList();

            if (nameHit.Count > 0)
            {
                foundAny = true;
                return nameHit;
            }

            // Called with no screen, so if the root falls through to the last search tier, every
            // candidate scores 0 and the first "truck"-named transform is used.
            var root = FindTruckRootForAnimation(null);
            if (root)
            {
                // With the default 40 the radius is 40 m; any value below 3 becomes 3.
                var maxDist = Mathf.Max(3f, _truckExtractorMaxDistance.Value);
                var near = all.Where(ep => ep && Vector3.Distance(ep.transform.position, root.position) <= maxDist).ToList();
                if (near.Count > 0)
                {
                    foundAny = true;
                    return near;
                }
            }

            // A level with a single ExtractionPoint treats it as the truck even when no tier
            // matched.
            if (all.Length == 1)
            {
                foundAny = true;
                return all;
            }

            return Array.Empty<ExtractionPoint>();
        }

        /// <summary>
        /// Walks the transform and up to seven ancestors (eight nodes in all), stopping at the
        /// first name containing any hint.
        /// </summary>
        private bool HasTruckNameHint(Transform t, string[] hints)
        {
            if (t == null || hints == null || hints.Length == 0) return false;
            int hops = 0;
            while (t != null && hops < 8)
            {
                var name = t.name ?? string.Empty;
                if (MatchesAny(name, hints)) return true;
                t = t.parent;
                hops++;
            }
            return false;
        }

        // ---------- LEAVE FLOW (truck “drop-off” with lift) ----------
        internal bool HandleTruckGotoNextLevel(object truckScreenTextInstance)
        {
            // Returns true when nothing was started: outside gameplay, on a non-host while
            // HostAuthoritative is on, or with both door close and lift disabled. Returns false
            // once the leave coroutine has been started.
            if (!IsGameplayScene()) return true;
            if (_onlyHostRunsSequence.Value && !SemiFunc.IsMasterClientOrSingleplayer()) return true;
            if (!_enableAutoCloseOnLeave.Value && !_enableAutoLiftOnLeave.Value) return true;

            // If the instance is not a MonoBehaviour the screen is null, which TryCallPrivate and
            // FindTruckRootForAnimation both accept.
            StartCoroutine(LeaveSequenceCoroutine(truckScreenTextInstance as MonoBehaviour));
            return false;
        }

        private IEnumerator LeaveSequenceCoroutine(MonoBehaviour screen)
        {
            // The sound loads and plays in its own coroutine, so it overlaps the door and lift
            // steps instead of delaying them.
            TryPlayDepartSound();
            if (!SuppressEngineStartSound)
                TryCallPrivate(screen, "EngineStartSound");

            if (_enableAutoCloseOnLeave.Value)
            {
                // The door controller is tried first; the direct Y animation only runs when it
                // isn't found and the fallback is enabled.
                bool usedController = TryTruckDoorControllerClose();
                if (!usedController && _fallbackCloseDoorIfNoController.Value)
                {
                    // The collider is ensured before the door moves, in case the scene-load check
                    // found no door.
                    if (_ensureDoorCollider.Value) EnsureDoorCollider();
                    // Waits for the fallback animation to finish; the extra DoorCloseExtraWait
                    // below applies on both paths.
                    yield return StartCoroutine(FallbackCloseDoorRoutine());
                }
                yield return new WaitForSeconds(Mathf.Max(0f, _doorCloseWaitSeconds.Value));
            }

            if (_enableAutoLiftOnLeave.Value)
            {
                var truckRoot = FindTruckRootForAnimation(screen);
                TruckLiftRelay.RequestLift(
                    upMeters: _truckLiftHeight.Value,
                    duration: _truckLiftDuration.Value,
                    hint: truckRoot
                );
                // Waits exactly the lift duration so the level change starts after the truck has
                // risen.
                yield return new WaitForSeconds(Mathf.Max(0.01f, _truckLiftDuration.Value));
            }

            // With defaults and the controller path this gives 0.6 + 8 + 8 = 16.6 s before the
            // change, or 17.4 s with the 0.8 s fallback door. resetProgression is true and no save
            // file is used.
            yield return new WaitForSeconds(Mathf.Max(0f, _preChangeLevelDelay.Value));
            RunManager.instance.ChangeLevel(
                resetProgression: true,
                _useSaveFile: false,
                _changeLevelType: RunManager.ChangeLevelType.Normal
            );
        }

        // ---------- Door close helpers ----------
        private bool TryTruckDoorControllerClose()
        {
            try
            {
                var all = AppDomain.CurrentDomain.GetAssemblies();
                // Scans the types of every loaded assembly for an exact full name; assemblies
                // whose GetTypes throws are treated as empty.
                var type = all.SelectMany(a => { try { return a.GetTypes(); } catch { return Array.Empty<Type>(); } })
                              .FirstOrDefault(t => t.FullName == "Alranix.TruckDoorController.DoorEventHandler");
                if (type == null) return false;
                var m = type.GetMethod("RequestClose", BindingFlags.Public | BindingFlags.Static);
                if (m == null) return false;
                // Calls the public static RequestClose with a single true; a signature mismatch
                // throws, which is caught and returns false, so the fallback runs instead.
                m.Invoke(null, new object[] { true });
                Logger.LogDebug("Invoked TruckDoorController.DoorEventHandler.RequestClose(true)");
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogDebug($"Door controller reflection failed: {ex.Message}");
                return false;
            }
        }

        private IEnumerator FallbackCloseDoorRoutine()
        {
            var door = FindDoorTransform();
            // With no door found the routine ends at once and the sequence carries on to the wait.
            if (door == null) yield break;

            bool local = _doorUseLocal.Value;
            // The duration is floored at 0.05 s to avoid dividing by zero below.
            float dur = Mathf.Max(0.05f, _doorCloseDuration.Value);
            float from = local ? door.localPosition.y : door.position.y;
            float to = _doorClosedY.Value;

            float t = 0f;
            while (t < dur)
            {
                // Frame-driven: with a 0.8 s duration at 60 fps it takes about 48 frames. The
                // final iteration clamps a to 1, so the door ends exactly at ClosedY.
                t += Time.deltaTime;
                float a = Mathf.Clamp01(t / dur);
                float ny = Mathf.Lerp(from, to, a);
                if (local)
                {
                    var lp = door.localPosition; lp.y = ny; door.localPosition = lp;
                }
                else
                {
                    var wp = door.position; wp.y = ny; door.position = wp;
                }
                yield return null;
            }
        }

        /// <summary>
        /// Search order: the RootHint object (active only), then a child named DoorName under a
        /// descendant named ParentName, then any descendant named DoorName, then any transform in
        /// the scene, including inactive ones, named DoorName, "TruckDoor" or "Truck_Door". The
        /// first hit wins.
        /// </summary>
        private Transform FindDoorTransform()
        {
            Transform truckRoot = null;

            if (!string.IsNullOrWhiteSpace(_doorRootHint.Value))
            {
                var rootGO = GameObject.Find(_doorRootHint.Value);
                if (rootGO != null) truckRoot = rootGO.transform;
            }

            if (truckRoot != null)
            {
                var parent = FindRecursive(truckRoot, _doorParentName.Value);
                if (parent != null)
                {
                    var door = parent.Find(_doorName.Value);
                    if (door != null) return door;
                }
                var direct = FindRecursive(truckRoot, _doorName.Value);
                if (direct != null) return direct;
            }

            var all = FindObjectsOfType<Transform>(true);
            foreach (var t in all)
                if (t.name.Equals(_doorName.Value, StringComparison.OrdinalIgnoreCase) ||
                    t.name.Equals("TruckDoor", StringComparison.OrdinalIgnoreCase) ||
                    t.name.Equals("Truck_Door", StringComparison.OrdinalIgnoreCase))
                    return t;

            return null;
        }

        /// <summary>
        /// Depth-first, case-insensitive search that returns the first descendant with the name;
        /// the starting transform itself is never checked, and an empty name gives null.
        /// </summary>
        private static Transform FindRecursive(Transform t, string name)
        {
            if (t == null || string.IsNullOrEmpty(name)) return null;
            foreach (Transform c in t)
            {
                if (c.name.Equals(name, StringComparison.OrdinalIgnoreCase)) return c;
                var r = FindRecursive(c, name);
                if (r != null) return r;
            }
            return null;
        }

        /// <summary>
        /// Tries, in order, the active object named TruckRootNameHint; the nearest ancestor of the
        /// door, itself included, whose name contains "truck"; the door's parent; and lastly the
        /// "truck"-named transform closest to the screen by squared distance. It can return null.
        /// </summary>
        internal Transform FindTruckRootForAnimation(MonoBehaviour screen)
        {
            if (!string.IsNullOrWhiteSpace(_truckRootNameHint.Value))
            {
                var rootGO = GameObject.Find(_truckRootNameHint.Value);
                if (rootGO != null) return rootGO.transform;
            }

            var door = FindDoorTransform();
            if (door != null)
            {
                var t = door;
                // Checks the door and up to five ancestors; with the default DoorName "Truck
                // Door", the door itself already matches.
                for (int hop = 0; hop < 6 && t != null; hop++)
                {
                    if (t.name.IndexOf("truck", StringComparison.OrdinalIgnoreCase) >= 0) return t;
                    t = t.parent;
                }
                return door.parent;
            }

            Transform best = null; float bestScore = float.MaxValue;
            var transforms = FindObjectsOfType<Transform>(true);
            foreach (var tr in transforms)
            {
                if (!tr) continue;
                if (tr.name.IndexOf("truck", StringComparison.OrdinalIgnoreCase) < 0) continue;
                float d = screen != null ? (tr.position - screen.transform.position).sqrMagnitude : 0f;
                // Strict less-than keeps the first candidate on ties, which decides the result
                // when the screen is null and every score is 0.
                if (d < bestScore) { bestScore = d; best = tr; }
            }
            return best;
        }

        private void TryCallPrivate(object instance, string method)
        {
            if (instance == null) return;
            try
            {
                // AccessTools.Method also finds non-public methods; a missing method gives null
                // and nothing is called, and the call passes no arguments.
                var m = AccessTools.Method(instance.GetType(), method);
                m?.Invoke(instance, null);
            }
            catch (Exception ex)
            {
                Logger.LogDebug($"Failed to call private {method}: {ex.Message}");
            }
        }

        // ---------- Door collider ----------
        private void EnsureDoorCollider()
        {
            var door = FindDoorTransform();
            if (door == null) return;

            var go = door.gameObject;
            // Any Collider already on the door object itself, not on its children, means nothing
            // is added.
            if (go.TryGetComponent<Collider>(out _)) return;

            var meshFilter = go.GetComponent<MeshFilter>();
            var mesh = meshFilter != null ? meshFilter.sharedMesh : null;

            bool meshReadable = false;
            // Reading isReadable is guarded so a failure there selects the BoxCollider path.
            try { meshReadable = mesh != null && mesh.isReadable; }
            catch { meshReadable = false; }

            if (mesh != null && meshReadable)
            {
                var mc = go.AddComponent<MeshCollider>();
                mc.sharedMesh = mesh;
                // Convex is set because Unity only lets a convex MeshCollider act as a trigger,
                // which ColliderIsTrigger may ask for.
                mc.convex = true;
                mc.isTrigger = _doorColliderIsTrigger.Value;
                Logger.LogInfo("Added MeshCollider to truck door (readable mesh).");
            }
            else
            {
                var bc = go.AddComponent<BoxCollider>();
                bc.isTrigger = _doorColliderIsTrigger.Value;

                // The box is fitted to all renderers under the door; when there are none, a 1.5 ×
                // 2 × 0.2 box in local units is centred on the pivot.
                if (TryGetCombinedLocalBounds(door, out var localCenter, out var localSize))
                {
                    bc.center = localCenter;
                    bc.size = localSize;
                    Logger.LogInfo("Added BoxCollider to truck door (from combined renderer bounds; mesh not readable).");
                }
                else
                {
                    bc.center = Vector3.zero;
                    bc.size = new Vector3(1.5f, 2.0f, 0.2f);
                    Logger.LogInfo("Added BoxCollider to truck door (default size; no renderers found).");
                }
            }
        }

        /// <summary>
        /// Builds one world-space box around all renderers under root, including inactive ones,
        /// moves its eight corners into root's local space and takes their min and max. For
        /// example, with world center (0,1,0) and extents (1,1,0.1), and root at the origin turned
        /// 90° about Y with unit scale, the result is center (0,1,0) and size (0.2,2,2).
        /// </summary>
        private static bool TryGetCombinedLocalBounds(Transform root, out Vector3 localCenter, out Vector3 localSize)
        {
            localCenter = Vector3.zero;
            localSize = Vector3.zero;

            var renderers = root.GetComponentsInChildren<Renderer>(true);
            if (renderers == null || renderers.Length == 0) return false;

            // Seeded from the first renderer because encapsulating into a default Bounds would
            // stretch the box to include the world origin.
            Bounds worldBounds = new Bounds(renderers[0].bounds.center, renderers[0].bounds.size);
            for (int i = 1; i < renderers.Length; i++)
                worldBounds.Encapsulate(renderers[i].bounds);

            Matrix4x4 w2l = root.worldToLocalMatrix;

            var center = worldBounds.center;
            var extents = worldBounds.extents;

            var corners = new Vector3[8];
            int idx = 0;
            for (int sx = -1; sx <= 1; sx += 2)
            for (int sy = -1; sy <= 1; sy += 2)
            for (int sz = -1; sz <= 1; sz += 2)
                corners[idx++] = w2l.MultiplyPoint(center + Vector3.Scale(extents, new Vector3(sx, sy, sz)));

            Vector3 localMin = corners[0], localMax = corners[0];
            foreach (var c in corners)
            {
                localMin = Vector3.Min(localMin, c);
                localMax = Vector3.Max(localMax, c);
            }

            localCenter = (localMax + localMin) * 0.5f;
            // Size is in root's local units, so a root scaled by 2 yields half the world extent.
            localSize = (localMax - localMin);
            return true;
        }

        // ---------- Departure sound ----------
        internal void TryPlayDepartSound()
        {
            string dllPath = Info.Location;
            // Falls back to the BepInEx plugin folder when the DLL path has no directory part.
            string dllDir = System.IO.Path.GetDirectoryName(dllPath) ?? Paths.PluginPath;
            string full = System.IO.Path.Combine(dllDir, _departureOggFileName.Value);

            // A missing file is reported once per session and the sequence simply continues
            // without sound.
            if (!System.IO.File.Exists(full))
            {
                if (!_loggedMissingClip)
                {
                    _loggedMissingClip = true;
                    Logger.LogInfo($"Departure .ogg not found at '{full}'. Drop your file there to enable the sound.");
                }
                return;
            }

            // The file is read again on every departure; nothing is cached between plays.
            StartCoroutine(LoadAndPlayOgg(full, _departureVolume.Value));
        }

        private IEnumerator LoadAndPlayOgg(string filePath, float vol)
        {
            var url = "file://" + filePath;
            using (var req = UnityWebRequestMultimedia.GetAudioClip(url, AudioType.OGGVORBIS))
            {
                yield return req.SendWebRequest();
                // Network and HTTP errors, such as an unreadable file, are logged at debug level
                // only, and no sound plays.
                if (req.isNetworkError || req.isHttpError)
                {
                    Logger.LogDebug("Audio load error: " + req.error);
                    yield break;
                }
                var clip = DownloadHandlerAudioClip.GetContent(req);
                if (clip == null) yield break;
                // Replacing the clip and calling Play restarts playback if an earlier departure
                // sound is still playing.
                _audioSource.volume = Mathf.Clamp01(vol);
                _audioSource.clip = clip;
                _audioSource.Play();
            }
        }
    }
}
