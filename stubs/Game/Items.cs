// Stand-in for the game's own classes (items, item database, explosions, networked spawning): plain data and behaviour the plug-in's code runs on; not the real game.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Zorro.Core.Serizalization;
using Object = UnityEngine.Object;

namespace Zorro.Core.Serizalization
{
    public abstract partial class DataEntryValue { }
}

public enum DataEntryKey { Fuel = 10 }

public partial class FloatItemData : DataEntryValue
{
    public float Value;
}

public partial class Item : MonoBehaviourPun
{
    public ushort itemID;
    public Rigidbody rig;
    public int cookedAmount;
    Dictionary<DataEntryKey, DataEntryValue> data = new Dictionary<DataEntryKey, DataEntryValue>();

    private void Awake()
    {
        data = new Dictionary<DataEntryKey, DataEntryValue>();
        if (rig == null) rig = GetComponent<Rigidbody>();
    }

    public void AddPhysics() => rig = GetComponent<Rigidbody>() ?? gameObject.AddComponent<Rigidbody>();

    public void SetKinematicNetworked(bool value) => Game.Rpc(photonView, this, nameof(SetKinematicRPC), value);

    [PunRPC]
    public void SetKinematicRPC(bool value) { if (rig != null) rig.isKinematic = value; }

    public T GetData<T>(DataEntryKey key, Func<T> createDefault) where T : DataEntryValue
    {
        if (!data.TryGetValue(key, out DataEntryValue value)) data[key] = value = createDefault();
        return (T)value;
    }

    public void Cook() => cookedAmount++;
}

public partial class ItemComponent : MonoBehaviourPun
{
    public T GetData<T>(DataEntryKey key, Func<T> createDefault) where T : DataEntryValue => GetComponent<Item>().GetData(key, createDefault);
}

public partial class ItemDatabase
{
    static readonly Dictionary<ushort, Item> items = new Dictionary<ushort, Item>();

    public static void Add(Item item) => items[item.itemID] = item;

    public static bool TryGetItem(ushort itemID, out Item item) => items.TryGetValue(itemID, out item) && item != null;

    public static bool TryGetItem(string itemName, out Item item)
    {
        foreach (Item i in items.Values)
            if (i != null && i.gameObject.name == itemName) { item = i; return true; }
        item = null;
        return false;
    }
}

public static partial class PhotonNetworkItemExtensions
{
    extension(PhotonNetwork)
    {
        // Items live in the resources under "0_Items/".
        public static GameObject InstantiateItemRoom(string itemPrefabName, Vector3 position, Quaternion rotation, bool isRecoverable = false)
            => PhotonNetwork.InstantiateRoomObject("0_Items/" + itemPrefabName, position, rotation);
    }
}

public partial class Dynamite : ItemComponent
{
    public float startingFuseTime = 5f, fuseTime = 5f;
    public bool lit;
    public GameObject explosion;

    public FloatItemData SetupDefaultFuel() => new FloatItemData { Value = startingFuseTime };

    public void LightFlare() => lit = true;

    private void Update()
    {
        if (!lit) return;
        fuseTime -= Time.deltaTime;
        GetData(DataEntryKey.Fuel, SetupDefaultFuel).Value = fuseTime;
        if (fuseTime > 0f) return;
        lit = false;
        if (photonView == null || photonView.IsMine || !Game.Networked(photonView)) Game.Rpc(photonView, this, nameof(RPC_Explode));
    }

    [PunRPC]
    public void RPC_Explode()
    {
        GameObject blast = explosion != null ? Instantiate(explosion, transform.position, Quaternion.identity) : gameObject;
        blast.SetActive(true);
        foreach (AOE aoe in blast.GetComponentsInChildren<AOE>(true)) aoe.Explode();
        if (blast != gameObject) Destroy(blast, 3f);
        Destroy(gameObject);
    }
}

public partial class AOE : MonoBehaviour
{
    public float range = 5f, knockback = 10f, additionalVerticalKnockback, statusAmount;
    public CharacterAfflictions.STATUSTYPE statusType;
    public string illegalStatus = "";
    public bool cooksItems = true;

    public void Explode()
    {
        Vector3 p = transform.position;
        foreach (Character c in Character.AllCharacters.ToArray())
        {
            if (c == null) continue;
            Vector3 d = c.Center - p;
            if (d.magnitude > range) continue;
            if (statusAmount != 0f && c.IsLocal && c.refs.afflictions != null) c.refs.afflictions.AdjustStatus(statusType, statusAmount);
            c.AddForceToBodyPart(null, d.normalized * knockback + Vector3.up * additionalVerticalKnockback, Vector3.zero);
        }
        if (cooksItems) CookNearbyItems();
    }

    void CookNearbyItems()
    {
        foreach (Item item in FindObjectsByType<Item>(FindObjectsSortMode.None))
            if (Vector3.Distance(item.transform.position, transform.position) <= range) item.Cook();
    }
}

public partial class GameUtils : MonoBehaviourPun
{
    public static GameUtils instance;

    private void Awake() => instance = this;

    public void SpawnResourceAtPositionNetworked(string resourcePath, Vector3 position, RpcTarget target)
    {
        if (Game.Networked(photonView)) photonView.RPC(nameof(RPC_SpawnResourceAtPosition), target, resourcePath, position);
        else RPC_SpawnResourceAtPosition(resourcePath, position);
    }

    [PunRPC]
    public void RPC_SpawnResourceAtPosition(string resourcePath, Vector3 position)
    {
        GameObject prefab = Resources.Load<GameObject>(resourcePath);
        if (prefab != null) Instantiate(prefab, position, Quaternion.identity).SetActive(true);
    }
}

public partial class Mandrake : MonoBehaviour
{
    public PhotonView view;
    public bool screaming;
    public float screamRange = 8f, screamDrowsy = 0.2f;

    private void Awake() => view = GetComponent<PhotonView>();

    // The scream makes characters nearby drowsy.
    [PunRPC]
    public void RPC_Scream()
    {
        screaming = true;
        foreach (Character c in Character.AllCharacters)
            if (c != null && c.IsLocal && c.refs.afflictions != null && Vector3.Distance(c.Center, transform.position) < screamRange)
                c.refs.afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Drowsy, screamDrowsy);
    }
}

public partial class CactusBall : MonoBehaviour { }

public partial class Bugfix : MonoBehaviourPun
{
    public static Dictionary<Bugfix, Character> AllAttachedBugs = new Dictionary<Bugfix, Character>();
    public Character attachedCharacter;

    [PunRPC]
    public void AttachBug(int targetID) => TryFindCharacterAndAttachBug(targetID);

    // A character carries one bug at most.
    public void TryFindCharacterAndAttachBug(int targetID)
    {
        Character c = Character.FromViewID(targetID);
        if (attachedCharacter != null || c == null) return;
        foreach (KeyValuePair<Bugfix, Character> bug in AllAttachedBugs)
            if (bug.Key != null && bug.Value == c) return;
        attachedCharacter = c;
        transform.SetParent(c.transform, true);
        AllAttachedBugs[this] = c;
    }

    private void OnDestroy() => AllAttachedBugs.Remove(this);
}
