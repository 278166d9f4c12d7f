// Stand-in for Photon Realtime and the Photon client library (Photon.Realtime, ExitGames.Client.Photon): players, event options, event data and callback interfaces.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object> { }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }

    /// <summary>
    /// Sender and CustomData are plain settable properties here, while in the Photon library they
    /// are read from the event's Parameters dictionary, which this stub lacks.
    /// </summary>
    public class EventData
    {
        public byte Code;
        public int Sender { get; set; }
        public object CustomData { get; set; }
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }

    public class RaiseEventOptions
    {
        public static readonly RaiseEventOptions Default = new RaiseEventOptions();
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public class Player
    {
        internal Player(int actorNumber, string nickName, bool isLocal) { ActorNumber = actorNumber; NickName = nickName; IsLocal = isLocal; }
        public int ActorNumber { get; internal set; }
        public string NickName { get; set; }
        public bool IsLocal { get; }
        public bool IsMasterClient => PhotonNetwork.InRoom && PhotonNetwork.masterActor == ActorNumber;
        public override string ToString() => $"#{ActorNumber:00} '{NickName}'";
    }

    public class FriendInfo { }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }

    public interface IMatchmakingCallbacks
    {
        void OnFriendListUpdate(List<FriendInfo> friendList);
        void OnCreatedRoom();
        void OnCreateRoomFailed(short returnCode, string message);
        void OnJoinedRoom();
        void OnJoinRoomFailed(short returnCode, string message);
        void OnJoinRandomFailed(short returnCode, string message);
        void OnLeftRoom();
    }
}
