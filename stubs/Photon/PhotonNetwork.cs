// Stand-in for Photon PUN 2 (Photon.Pun): PhotonNetwork, the prefab pool and RPC targets, run in-process for one local peer; no server.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    public interface IPunPrefabPool
    {
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
        void Destroy(GameObject gameObject);
    }

    public class DefaultPool : IPunPrefabPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();

        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            if (!ResourceCache.TryGetValue(prefabId, out GameObject res) || res == null) {
                res = Resources.Load<GameObject>(prefabId);
                if (res == null) {
                    Debug.LogError("DefaultPool failed to load \"" + prefabId + "\". Make sure it's in a \"Resources\" folder. Or use a custom IPunPrefabPool.");
                    return null;
                }
                ResourceCache[prefabId] = res;
            }
            bool wasActive = res.activeSelf;
            if (wasActive) res.SetActive(false);
            GameObject instance = UnityEngine.Object.Instantiate(res, position, rotation);
            if (wasActive) res.SetActive(true);
            return instance;
        }

        public void Destroy(GameObject gameObject) => UnityEngine.Object.Destroy(gameObject);
    }

    public static partial class PhotonNetwork
    {
        public const int MAX_VIEW_IDS = 1000;
        internal static bool inRoom;
        internal static int masterActor;
        internal static readonly SortedDictionary<int, Player> players = new SortedDictionary<int, Player>();
        internal static readonly List<object> targets = new List<object>();
        internal static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        static int lastSubId, lastRoomSubId;
        static IPunPrefabPool prefabPool;

        public static IPunPrefabPool PrefabPool { get => prefabPool ??= new DefaultPool(); set => prefabPool = value; }
        public static Player LocalPlayer { get; internal set; } = new Player(-1, "", true);
        public static bool InRoom => inRoom;
        public static bool IsMasterClient => inRoom && masterActor == LocalPlayer.ActorNumber;
        public static Player MasterClient => inRoom ? players.GetValueOrDefault(masterActor) : null;
        public static Player[] PlayerList => inRoom ? players.Values.ToArray() : new Player[0];

        public static void AddCallbackTarget(object target) { if (!(target is PhotonView) && !targets.Contains(target)) targets.Add(target); }
        public static void RemoveCallbackTarget(object target) => targets.Remove(target);

        internal static void Each<T>(Action<T> call)
        {
            foreach (object t in targets.ToArray())
                if (t is T c && targets.Contains(t)) call(c);
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!inRoom || eventCode >= 200) {
                Debug.LogWarning("RaiseEvent(" + eventCode + ") failed. Your event is not being sent! Check if your are in a Room and the eventCode must be less than 200 (0..199).");
                return false;
            }
            RaiseEventOptions o = raiseEventOptions ?? RaiseEventOptions.Default;
            // Only null, strings, bytes, ints, floats and bools can go into an event in this stub,
            // and any other item throws ArgumentException, whereas Photon serializes many more
            // types, such as arrays, Hashtable and Unity vectors.
            string items = PhotonStandIn.FormatItems(eventContent as object[] ?? new[] { eventContent });
            int me = LocalPlayer.ActorNumber;
            bool local;
            string to;
            if (o.TargetActors != null) {
                local = o.TargetActors.Contains(me);
                to = "Actors " + string.Join(",", o.TargetActors);
            } else {
                local = o.Receivers == ReceiverGroup.All || (o.Receivers == ReceiverGroup.MasterClient && IsMasterClient);
                to = o.Receivers.ToString();
            }
            // No event reaches another actor in this stub: it only writes this log line, and it
            // dispatches a local copy at once when the local player is among the receivers.
            PhotonStandIn.Log($"[Photon] event {me} {eventCode}{(items.Length > 0 ? " " : "")}{items} -> {to}");
            if (local) {
                object[] back = PhotonStandIn.ParseItems(items);
                PhotonStandIn.Dispatch(me, eventCode, eventContent is object[] ? back : back.FirstOrDefault());
            }
            return true;
        }

        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
            => NetworkInstantiate(prefabName, position, rotation, false, group, data);

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (inRoom && !IsMasterClient) return null;
            return NetworkInstantiate(prefabName, position, rotation, true, group, data);
        }

        /// <summary>
        /// The group and data arguments are ignored here, while PUN hands data to the new views as
        /// InstantiationData and sends an instantiate event to the room, which this stub only logs.
        /// </summary>
        internal static GameObject NetworkInstantiate(string prefabName, Vector3 position, Quaternion rotation, bool roomObject, byte group = 0, object[] data = null)
        {
            if (!inRoom) {
                Debug.LogError("Can not Instantiate before the client joined/created a room.");
                return null;
            }
            GameObject go = PrefabPool.Instantiate(prefabName, position, rotation);
            if (go == null) {
                Debug.LogError("Failed to network-Instantiate: " + prefabName);
                return null;
            }
            PhotonView[] pvs = go.GetComponentsInChildren<PhotonView>(true);
            if (pvs.Length == 0) {
                Debug.LogError("PhotonNetwork.Instantiate() can only instantiate objects with a PhotonView component. This prefab does not have one: " + prefabName);
                PrefabPool.Destroy(go);
                return null;
            }
            int owner = roomObject ? 0 : LocalPlayer.ActorNumber;
            foreach (PhotonView v in pvs) {
                v.ViewID = 0;
                v.isRuntimeInstantiated = true;
                v.ViewID = AllocateViewID(owner);
            }
            PhotonStandIn.Log($"[Photon] instantiate \"{prefabName}\" {string.Join(",", pvs.Select(v => v.ViewID))} -> Others");
            go.SetActive(true);
            return go;
        }

        internal static int AllocateViewID(int ownerId)
        {
            ref int last = ref (ownerId == 0 ? ref lastRoomSubId : ref lastSubId);
            for (int i = 1; i < MAX_VIEW_IDS; i++) {
                last = (last + 1) % MAX_VIEW_IDS;
                if (last == 0) continue;
                int id = ownerId * MAX_VIEW_IDS + last;
                if (Registered(id) == null) return id;
            }
            throw new Exception($"AllocateViewID() failed. The room (user {ownerId}) is out of 'subIds', as all viewIDs are used.");
        }

        public static void Destroy(PhotonView targetView)
        {
            if (targetView != null) RemoveInstantiatedGO(targetView.gameObject, !inRoom);
            else Debug.LogError("Destroy(targetPhotonView) failed, cause targetPhotonView is null.");
        }

        public static void Destroy(GameObject targetGo) => RemoveInstantiatedGO(targetGo, !inRoom);

        static void RemoveInstantiatedGO(GameObject go, bool localOnly)
        {
            if (go == null) { Debug.LogError("Failed to 'network-remove' GameObject because it's null."); return; }
            PhotonView[] pvs = go.GetComponentsInChildren<PhotonView>(true);
            if (pvs.Length == 0) { Debug.LogError("Failed to 'network-remove' GameObject because has no PhotonView components: " + go); return; }
            if (!localOnly) {
                if (!pvs[0].IsMine) { Debug.LogError("Failed to 'network-remove' GameObject. Client is neither owner nor MasterClient taking over for owner who left: " + pvs[0]); return; }
                // This is only logged here, while PUN sends a destroy event to the other actors.
                PhotonStandIn.Log($"[Photon] destroy {pvs[0].ViewID} -> Others");
            }
            foreach (PhotonView v in pvs) Unregister(v);
            PrefabPool.Destroy(go);
        }

        // Local clean-up when the room is left (everything instantiated, and every other actor's objects) or an actor leaves (their objects).
        internal static void DestroyLocally(Func<PhotonView, bool> which)
        {
            var gos = views.Values.Where(v => v != null && which(v)).Select(v => v.gameObject).Distinct().ToList();
            foreach (GameObject go in gos) RemoveInstantiatedGO(go, true);
        }

        internal static void ResetViewIds() => lastSubId = lastRoomSubId = 0;

        internal static void Register(PhotonView v)
        {
            PhotonView old = Registered(v.ViewID);
            if (old != null && !ReferenceEquals(old, v)) {
                Debug.LogWarning($"PhotonView ID duplicate found: {v.ViewID}. New: {v} old: {old}. The new one stays unregistered.");
                return;
            }
            views[v.ViewID] = v;
        }

        internal static void Unregister(PhotonView v)
        {
            if (views.TryGetValue(v.ViewID, out PhotonView old) && ReferenceEquals(old, v)) views.Remove(v.ViewID);
        }

        internal static PhotonView Registered(int id)
        {
            if (!views.TryGetValue(id, out PhotonView v)) return null;
            if (v == null) { views.Remove(id); return null; }
            return v;
        }
    }
}
