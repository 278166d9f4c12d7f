// Stand-in for the game's own classes (luggage, trick luggage, status fields, sounds): plain data and behaviour the plug-in's code runs on; not the real game.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public partial class Luggage : MonoBehaviourPun
{
    public enum LuggageState { Closed, Open }
    [Flags] public enum SpawnPool { None = 0, RESPAWN_COFFIN = 131072 }

    public static List<Luggage> ALL_LUGGAGE = new List<Luggage>();

    public LuggageState state;
    public SpawnPool spawnPool;
    public string displayName = "Luggage";
    public GameObject activateOnOpen;
    public string[] loot = new string[0];

    private void Awake() => ALL_LUGGAGE.Add(this);
    private void OnDestroy() => ALL_LUGGAGE.Remove(this);

    public SpawnPool GetSpawnPool() => spawnPool;

    [PunRPC]
    public void OpenLuggageRPC(bool spawnItems)
    {
        if (state == LuggageState.Open) return;
        state = LuggageState.Open;
        if (activateOnOpen != null) activateOnOpen.SetActive(true);
        Animator anim = GetComponentInChildren<Animator>();
        if (anim != null) anim.Play("Luggage_Open", 0, 0f);
        if (!spawnItems || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
        foreach (string item in loot)
            PhotonNetwork.InstantiateItemRoom(item, transform.position + Vector3.up * 0.5f, Quaternion.identity);
    }
}

namespace Peak
{
    public partial class TrickLuggage : MonoBehaviour
    {
        public float timeToDisable = 10f, timer;
        public SFX_Instance openSFX, loopSFX;
        public StatusField statusField;

        // The drowsy field runs for timeToDisable seconds, then stops.
        private void Update()
        {
            timer += Time.deltaTime;
            if (timer < timeToDisable) return;
            if (statusField != null) statusField.enabled = false;
            enabled = false;
        }
    }
}

public partial class StatusField : MonoBehaviour
{
    public CharacterAfflictions.STATUSTYPE statusType = CharacterAfflictions.STATUSTYPE.Drowsy;
    public float amountPerSecond = 0.1f, radius = 3f;
    public float lastEnteredTime;
    public bool inflicting, characterInField;

    private void Update()
    {
        bool inside = false;
        foreach (Character c in Character.AllCharacters)
        {
            if (c == null || Vector3.Distance(c.Center, transform.position) > radius) continue;
            inside = true;
            if (c.IsLocal && c.refs.afflictions != null) c.refs.afflictions.AdjustStatus(statusType, amountPerSecond * Time.deltaTime);
        }
        if (inside && !characterInField) lastEnteredTime = Time.time;
        characterInField = inflicting = inside;
    }
}

[Serializable]
public partial class SFX_Instance
{
    public int playCount;
    public Vector3 lastPosition;

    public void Play(Vector3 position)
    {
        playCount++;
        lastPosition = position;
    }
}
