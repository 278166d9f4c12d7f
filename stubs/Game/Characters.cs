// Stand-in for the game's own classes (characters, bodies, afflictions): plain data and behaviour the plug-in's code runs on; not the real game.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public enum BodypartType { Hip, Head, Leg_L, Leg_R, Foot_L, Foot_R }

public partial class Character : MonoBehaviourPun
{
    public static List<Character> AllCharacters = new List<Character>();
    public static Character localCharacter => AllCharacters.Find(c => c != null && !c.isBot && c.IsLocal);

    public string characterName;
    public bool isBot, warping;
    public PhotonView view;
    public CharacterRefs refs = new CharacterRefs();
    public CharacterData data;

    // Outside a room every character is this machine's own.
    public bool IsLocal => view == null || !PhotonNetwork.InRoom || view.IsMine;
    public Vector3 Center => PartPosition(BodypartType.Hip, 1f);
    public Vector3 Head => PartPosition(BodypartType.Head, 1.6f);

    private void Awake()
    {
        view = GetComponent<PhotonView>();
        data = Need<CharacterData>();
        refs = new CharacterRefs { view = view, afflictions = Need<CharacterAfflictions>(), movement = Need<CharacterMovement>() };
        if (string.IsNullOrEmpty(characterName)) characterName = name;
        AllCharacters.Add(this);
    }

    private void OnDestroy() => AllCharacters.Remove(this);

    T Need<T>() where T : Component => GetComponent<T>() ?? gameObject.AddComponent<T>();

    Vector3 PartPosition(BodypartType type, float height)
    {
        Bodypart part = GetBodypart(type);
        return part != null ? part.transform.position : transform.position + Vector3.up * height;
    }

    public Bodypart GetBodypart(BodypartType type)
    {
        foreach (Bodypart part in GetComponentsInChildren<Bodypart>(true))
            if (part.partType == type) return part;
        return null;
    }

    // The held part gets partForce, every other body part gets bodyForce.
    public void AddForceToBodyPart(Rigidbody part, Vector3 bodyForce, Vector3 partForce)
    {
        foreach (Bodypart p in GetComponentsInChildren<Bodypart>())
        {
            Rigidbody rig = p.Rig;
            if (rig != null) rig.AddForce(rig == part ? partForce : bodyForce, ForceMode.Acceleration);
        }
    }

    [PunRPC]
    public void WarpPlayerRPC(Vector3 position, bool poof) => transform.position = position;

    internal static Character GetNearest(Vector3 position, float range)
    {
        Character best = null;
        foreach (Character c in AllCharacters)
        {
            if (c == null || c.isBot || (c.data != null && c.data.dead)) continue;
            float d = Vector3.Distance(c.Center, position);
            if (d < range) { range = d; best = c; }
        }
        return best;
    }

    internal static Character FromView(PhotonView view) => view != null ? view.GetComponent<Character>() : null;
    internal static Character FromViewID(int viewID) => FromView(PhotonView.Find(viewID));
}

[Serializable]
public partial class CharacterRefs
{
    public CharacterAfflictions afflictions;
    public CharacterMovement movement;
    public PhotonView view;
}

public partial class CharacterData : MonoBehaviour
{
    public bool dead, isCarried;
    public float sinceGrounded;
    public Vector3 lookDirection_Flat = Vector3.forward;

    private void Update()
    {
        Vector3 f = transform.forward;
        f.y = 0f;
        if (f.sqrMagnitude > 0.0001f) lookDirection_Flat = f.normalized;
    }
}

public partial class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE { Injury, Poison, Drowsy, Hot, Thorns, Spores, Web, Flytrap }

    public float webDecayPerSecond = 0.25f, thornStatus = 0.05f, arrowStatus = 0.05f;
    public int thornCount;
    public List<(Vector3 point, Vector3 direction)> arrows = new List<(Vector3, Vector3)>();
    Dictionary<STATUSTYPE, float> statuses = new Dictionary<STATUSTYPE, float>();

    private void Awake()
    {
        statuses = new Dictionary<STATUSTYPE, float>(statuses);
        arrows = new List<(Vector3, Vector3)>(arrows);
    }

    public float GetCurrentStatus(STATUSTYPE type) => statuses.TryGetValue(type, out float v) ? v : 0f;

    public void AdjustStatus(STATUSTYPE type, float amount, bool fromRPC = false) => statuses[type] = Mathf.Clamp01(GetCurrentStatus(type) + amount);

    public void AddThorns(BodypartType part, int count)
    {
        thornCount += count;
        AdjustStatus(STATUSTYPE.Thorns, thornStatus * count);
    }

    public void AddArrow(Vector3 point, Vector3 direction)
    {
        arrows.Add((point, direction));
        AdjustStatus(STATUSTYPE.Injury, arrowStatus);
    }

    // Webbing wears off as the character struggles.
    private void Update()
    {
        if (GetCurrentStatus(STATUSTYPE.Web) > 0f) AdjustStatus(STATUSTYPE.Web, -webDecayPerSecond * Time.deltaTime);
    }
}

public partial class CharacterMovement : MonoBehaviour
{
    public float extraDrag;
    public bool extraDragIgnoresGravity;

    public void ApplyExtraDrag(float drag, bool ignoreGravity)
    {
        extraDrag = drag;
        extraDragIgnoresGravity = ignoreGravity;
    }
}

public partial class CharacterRagdoll : MonoBehaviour
{
    public static bool TryGetCharacterFromCollider(Collider collider, out Character character)
    {
        character = collider != null ? collider.GetComponentInParent<Character>() : null;
        return character != null;
    }
}

public partial class Bodypart : MonoBehaviour
{
    public BodypartType partType;
    public Rigidbody Rig => GetComponent<Rigidbody>();
}

internal static class Game
{
    internal static bool Networked(PhotonView view) => view != null && view.ViewID > 0 && PhotonNetwork.InRoom;

    // Sends the RPC to everyone when the view is networked; otherwise runs the method here only.
    internal static void Rpc(PhotonView view, Component target, string method, params object[] args)
    {
        if (Networked(view)) view.RPC(method, RpcTarget.All, args);
        else target.GetType().GetMethod(method).Invoke(target, args);
    }

    // A spawn whose life ran out goes: locally, or over the network by its owner.
    internal static void Expire(PhotonView view, GameObject go)
    {
        if (!Networked(view)) UnityEngine.Object.Destroy(go);
        else if (view.IsMine) PhotonNetwork.Destroy(go);
    }

    internal static Vector3 StepTowards(Vector3 from, Vector3 to, float step)
    {
        Vector3 d = to - from;
        return d.magnitude <= step ? to : from + d.normalized * step;
    }
}
