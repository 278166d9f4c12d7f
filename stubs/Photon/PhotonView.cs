// Stand-in for Photon PUN 2 (Photon.Pun, Photon.Pun.UtilityScripts): PhotonView and MonoBehaviourPun for one local peer; RPCs run here and are logged.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public enum ViewSynchronization { Off, ReliableDeltaCompressed, Unreliable, UnreliableOnChange }

    [System.AttributeUsage(System.AttributeTargets.Method)]
    public class PunRPC : System.Attribute { }

    public class PhotonView : MonoBehaviour
    {
        private int viewIdField;
        public ViewSynchronization Synchronization = ViewSynchronization.UnreliableOnChange;
        public List<Component> ObservedComponents;
        internal bool isRuntimeInstantiated;

        public int ViewID {
            get => viewIdField;
            set {
                if (value != 0 && viewIdField != 0) {
                    Debug.LogWarning("Changing a ViewID while it's in use is not possible (except setting it to 0 (not being used). Current ViewID: " + viewIdField);
                    return;
                }
                if (value == 0 && viewIdField != 0) PhotonNetwork.Unregister(this);
                viewIdField = value;
                if (value != 0) PhotonNetwork.Register(this);
            }
        }

        internal int CreatorActorNr => viewIdField / PhotonNetwork.MAX_VIEW_IDS;
        /// <summary>
        /// Here the owner comes only from the view id, while PUN also tracks ownership that is
        /// transferred at run time.
        /// </summary>
        public Player Owner => !PhotonNetwork.inRoom ? null
            : CreatorActorNr == 0 ? PhotonNetwork.MasterClient : PhotonNetwork.players.GetValueOrDefault(CreatorActorNr);
        public bool IsMine => Owner != null && Owner.IsLocal;

        void Awake() { if (viewIdField != 0) PhotonNetwork.Register(this); }
        void OnDestroy() => PhotonNetwork.Unregister(this);

        public static PhotonView Find(int viewID) => PhotonNetwork.Registered(viewID);
        public static PhotonView Get(Component component) => component.GetComponentInParent<PhotonView>(true);

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (!PhotonNetwork.inRoom) {
                Debug.LogWarning("RPCs can only be sent in rooms. Call of \"" + methodName + "\" gets executed locally only, if at all.");
                return;
            }
            if (viewIdField < 1) {
                Debug.LogError("Illegal view ID:" + viewIdField + " method: " + methodName + " GO:" + gameObject.name);
                return;
            }
            parameters ??= new object[0];
            PhotonStandIn.Log($"[Photon] RPC {viewIdField} {methodName}{string.Concat(parameters.Select(p => " " + PhotonStandIn.Show(p)))} -> {target}");
            // Calls meant for other actors are only logged, and buffered targets are not kept for
            // actors who join later, as PUN keeps them.
            bool here = target == RpcTarget.All || target == RpcTarget.AllBuffered || target == RpcTarget.AllViaServer
                || target == RpcTarget.AllBufferedViaServer || (target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient);
            if (here) ExecuteRpc(methodName, parameters);
        }

        // As PUN does: every MonoBehaviour on this view's GameObject that has a matching method gets called.
        void ExecuteRpc(string methodName, object[] args)
        {
            bool found = false;
            foreach (MonoBehaviour mb in GetComponents<MonoBehaviour>()) {
                MethodInfo m = RpcMethod(mb.GetType(), methodName, args);
                if (m == null) continue;
                found = true;
                if (m.Invoke(mb, args) is IEnumerator routine) mb.StartCoroutine(routine);
            }
            if (!found)
                Debug.LogError($"RPC method '{methodName}({string.Join(", ", args.Select(a => a?.GetType().Name ?? "null"))})' not found on object with PhotonView {viewIdField}. Implement as non-static. Apply [PunRPC]. Components on children are not found.");
        }

        /// <summary>
        /// Methods are matched only by name and argument types, while PUN calls only methods marked
        /// [PunRPC]; the attribute is not checked here.
        /// </summary>
        static MethodInfo RpcMethod(System.Type type, string name, object[] args)
        {
            for (System.Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                    if (m.Name != name || m.IsGenericMethodDefinition) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length == args.Length && ps.Select((p, i) => args[i] == null
                            ? !p.ParameterType.IsValueType || System.Nullable.GetUnderlyingType(p.ParameterType) != null
                            : p.ParameterType.IsInstanceOfType(args[i])).All(ok => ok))
                        return m;
                }
            return null;
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        private PhotonView pvCache;
        public PhotonView photonView => pvCache != null ? pvCache : (pvCache = PhotonView.Get(this));
    }
}

namespace Photon.Pun.UtilityScripts
{
    public class PlayerNumbering : MonoBehaviour { }
}
