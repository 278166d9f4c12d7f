// Stand-in for the game's player spawning: one character per player in the room (the local one in Airport, one for each other actor present or entering, gone when it leaves), each view numbered as Photon numbers a player's first view; not the real game.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

public sealed class PlayerCharacters : IInRoomCallbacks, IMatchmakingCallbacks
{
    static PlayerCharacters current;
    Character local;
    readonly Dictionary<int, Character> others = new Dictionary<int, Character>();

    // Kept for the whole game: registered once at boot (again after a reset).
    internal static void Register()
    {
        if (current != null) PhotonNetwork.RemoveCallbackTarget(current);
        current = new PlayerCharacters();
        PhotonNetwork.AddCallbackTarget(current);
    }

    public static int ViewIdFor(int actor) => actor * PhotonNetwork.MAX_VIEW_IDS + 1;

    static bool InGameplay => SceneManager.GetActiveScene().name == GameStandIn.Airport;

    // The Airport build: the local character at the origin, then one for every other player in the room.
    internal static void SpawnAll()
    {
        int id = PhotonNetwork.InRoom ? ViewIdFor(PhotonNetwork.LocalPlayer.ActorNumber) : 0;
        current.local = GameStandIn.MakeCharacter("Character", Vector3.zero, id);
        current.local.characterName = "Player";
        current.others.Clear();
        foreach (Player p in PhotonNetwork.PlayerList) current.Add(p);
    }

    void Add(Player p)
    {
        if (p.IsLocal || !InGameplay || others.TryGetValue(p.ActorNumber, out Character had) && had != null) return;
        string nick = string.IsNullOrEmpty(p.NickName) ? "Player " + p.ActorNumber : p.NickName;
        Character c = GameStandIn.MakeCharacter("Character (" + nick + ")", new Vector3(2f * p.ActorNumber, 0f, 8f), ViewIdFor(p.ActorNumber));
        c.characterName = nick;
        c.gameObject.SetActive(true);
        others[p.ActorNumber] = c;
    }

    void Remove(int actor)
    {
        if (others.TryGetValue(actor, out Character c) && c != null) Object.Destroy(c.gameObject);
        others.Remove(actor);
    }

    public void OnJoinedRoom()
    {
        if (local != null && local.view != null) {
            local.view.ViewID = 0;
            local.view.ViewID = ViewIdFor(PhotonNetwork.LocalPlayer.ActorNumber);
        }
        foreach (Player p in PhotonNetwork.PlayerList) Add(p);
    }

    public void OnLeftRoom()
    {
        if (local != null && local.view != null) local.view.ViewID = 0;
        foreach (int actor in new List<int>(others.Keys)) Remove(actor);
    }

    public void OnPlayerEnteredRoom(Player newPlayer) => Add(newPlayer);
    public void OnPlayerLeftRoom(Player otherPlayer) => Remove(otherPlayer.ActorNumber);
    public void OnMasterClientSwitched(Player newMasterClient) { }
    public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
    public void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
    public void OnFriendListUpdate(List<FriendInfo> friendList) { }
    public void OnCreatedRoom() { }
    public void OnCreateRoomFailed(short returnCode, string message) { }
    public void OnJoinRoomFailed(short returnCode, string message) { }
    public void OnJoinRandomFailed(short returnCode, string message) { }
}
