// Stand-in for Photon, the network service: nothing is sent anywhere. Raised events are kept in
// an outbox (what would go to the other players), and Receive hands an incoming event to the
// registered callback targets, as Photon's client does when another player's event arrives.
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object> { }

    public class EventData
    {
        public byte Code { get; set; }
        public object CustomData { get; set; }
    }

    public struct SendOptions
    {
        public bool Reliability { get; set; }
    }
}

namespace Photon.Realtime
{
    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers { get; set; }
    }
}

namespace Photon.Pun
{
    public struct PhotonMessageInfo { }

    public static class PhotonNetwork
    {
        private static readonly List<object> targets = new List<object>();

        public static bool InRoom { get; set; }
        public static bool IsMasterClient { get; set; }
        public static IReadOnlyList<object> CallbackTargets => targets;
        public static List<(byte Code, object Content, RaiseEventOptions Options, SendOptions SendOptions)> Outbox { get; } =
            new List<(byte, object, RaiseEventOptions, SendOptions)>();

        public static void AddCallbackTarget(object target) { if (!targets.Contains(target)) targets.Add(target); }
        public static void RemoveCallbackTarget(object target) => targets.Remove(target);

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            Outbox.Add((eventCode, eventContent, raiseEventOptions, sendOptions));
            return true;
        }

        public static void Receive(EventData photonEvent)
        {
            foreach (var target in targets.OfType<IOnEventCallback>().ToList()) target.OnEvent(photonEvent);
        }
    }
}
