/*
 * Raises the truck on this client and mirrors the lift to the other clients in the Photon room
 * through a custom event. The component keeps itself in a static slot and registers as a Photon
 * callback target only while a gameplay scene is loaded, checking again on every scene load.
 * RequestLift animates locally, then sends the height and duration. Receivers play the depart
 * sound and run the same animation without a hint transform. They resolve the truck by a
 * configured name, then the plugin's lookup, then a TruckScreenText object.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace Alranix.TruckDropoffOnly
{
    [DisallowMultipleComponent]
    internal class TruckLiftRelay : MonoBehaviour, IOnEventCallback
    {
        private const byte EVT_TRUCK_LIFT = 177;
        /// <summary>
        /// Holds the most recently awoken instance. When it is null, RequestLift skips the local
        /// animation but still raises the event.
        /// </summary>
        private static TruckLiftRelay _inst;
        private bool _callbackHooked;

        private void Awake()
        {
            _inst = this;
            SceneManager.sceneLoaded += OnSceneLoaded;
            TryHookForCurrentScene();
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            // Unregistering here stops Photon from calling back into a destroyed component.
            if (_callbackHooked) { PhotonNetwork.RemoveCallbackTarget(this); _callbackHooked = false; }
            if (_inst == this) _inst = null;
        }

        private void OnSceneLoaded(Scene s, LoadSceneMode m) => TryHookForCurrentScene();

        private void TryHookForCurrentScene()
        {
            // Leaving gameplay unregisters the component, so lift events that arrive in other
            // scenes are ignored.
            if (!TruckDropoffOnly.IsGameplayScene()) { if (_callbackHooked) { PhotonNetwork.RemoveCallbackTarget(this); _callbackHooked = false; } return; }
            if (!_callbackHooked) { PhotonNetwork.AddCallbackTarget(this); _callbackHooked = true; }
        }

        public static void RequestLift(float upMeters, float duration, Transform hint)
        {
            if (!TruckDropoffOnly.IsGameplayScene()) return;
            _inst?.StartCoroutine(_inst.AnimateLiftLocal(upMeters, duration, hint));
            var data = new Hashtable { { "up", upMeters }, { "dur", duration } };
            // ReceiverGroup.Others excludes the sender, which has already animated, so the lift is
            // not applied twice. Outside a room nothing is sent.
            if (PhotonNetwork.InRoom) PhotonNetwork.RaiseEvent(EVT_TRUCK_LIFT, data, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, new SendOptions { Reliability = true });
        }

        public void OnEvent(EventData photonEvent)
        {
            if (photonEvent.Code != EVT_TRUCK_LIFT) return;
            if (!TruckDropoffOnly.IsGameplayScene()) return;
            try
            {
                // These defaults apply when the payload is not a Hashtable or lacks a key.
                // Convert.ToSingle accepts any numeric type that arrives boxed.
                float up = 5f, dur = 2f;
                if (photonEvent.CustomData is Hashtable ht) { if (ht.ContainsKey("up")) up = Convert.ToSingle(ht["up"]); if (ht.ContainsKey("dur")) dur = Convert.ToSingle(ht["dur"]); }
                TruckDropoffOnly.Instance?.TryPlayDepartSound();
                StartCoroutine(AnimateLiftLocal(up, dur, null));
            }
            catch (Exception ex) { TruckDropoffOnly.Logger.LogDebug("Lift event error: " + ex.Message); }
        }

        private IEnumerator AnimateLiftLocal(float upMeters, float duration, Transform hint)
        {
            var target = FindTruckRoot(hint);
            if (!target) yield break;
            var from = target.position; var to = from + new Vector3(0f, upMeters, 0f);
            float t = 0f;
            // With a duration of 2 and a 0.5-second frame, a becomes 0.25, so the truck rises 1.25
            // of 5 meters. If the duration is zero or less, the loop is skipped and the next line
            // snaps the truck to the top.
            while (t < duration) { t += Time.deltaTime; float a = Mathf.Clamp01(t / duration); target.position = Vector3.Lerp(from, to, a); yield return null; }
            target.position = to;
        }

        private Transform FindTruckRoot(Transform hint)
        {
            // A caller-supplied transform wins, then a configured GameObject name, then the
            // plugin's lookup.
            if (hint) return hint;
            var hintGo = TruckDropoffOnly.Instance._truckRootNameHint.Value;
            if (!string.IsNullOrWhiteSpace(hintGo)) { var go = GameObject.Find(hintGo); if (go) return go.transform; }
            var known = TruckDropoffOnly.Instance.FindTruckRootForAnimation(null);
            // The TruckScreenText transform is used only when the plugin's lookup returns null.
            if (known == null) { var comp = FindObjectOfType<TruckScreenText>(); if (comp != null) return comp.transform; }
            return known;
        }
    }
}
