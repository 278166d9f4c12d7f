// Stand-in for the game's boot and its content (build scenes, prefabs, item database, kept singletons), built in code: plain objects carrying the components the game's code looks for; no art; not the real game.
using System;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

public static partial class GameStandIn
{
    public const string Title = "Title", Airport = "Airport", WilIsland = "WilIsland";
    public const ushort DynamiteID = 106;

    // The game starts: build scenes, prefabs, items and the kept singletons are set up, then Title is loaded.
    // After EngineLoop.Reset() and PhotonStandIn.Reset() this gives a fresh game.
    public static void Boot()
    {
        Character.AllCharacters.Clear();
        Luggage.ALL_LUGGAGE.Clear();
        Scoutmaster.AllScoutmasters.Clear();
        Bugfix.AllAttachedBugs.Clear();
        Beetle.playersIgnoredUntil.Clear();
        SceneManager.AddBuildScene(Title, ScenePath(Title), () => new GameObject("TitleScreen"));
        SceneManager.AddBuildScene(Airport, ScenePath(Airport), BuildAirport);
        SceneManager.AddBuildScene(WilIsland, ScenePath(WilIsland), BuildWilIsland);
        BuildPrefabs();
        Kept<LoadingScreenHandler>("LoadingScreenHandler");
        Kept<GameUtils>("GameUtils");
        PlayerCharacters.Register();
        SceneManager.LoadScene(Title, LoadSceneMode.Single);
        EngineLoop.Frame();
    }

    public static string ScenePath(string scene) => "Assets/Scenes/" + scene + ".unity";

    static void Kept<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        go.AddComponent<T>();
        Object.DontDestroyOnLoad(go);
    }

    // ------------------------------------------------------------------ prefabs and items

    static GameObject dynamiteBlast, voiceThief, antiSphere, sporeCloud, sporeCloudExplo, eruption, ghostBall, mushroomZombie, tumbleWeed;

    static void BuildPrefabs()
    {
        dynamiteBlast = Asset("DynamiteExplosion", null, go => go.With<AOE>(a => { a.range = 6f; a.knockback = 15f; a.statusAmount = 0.4f; }));
        ItemAsset("Dynamite", DynamiteID, go => go.With<Dynamite>(d => d.explosion = dynamiteBlast));
        ItemAsset("Mandrake", 120, go => go.With<Mandrake>());
        ItemAsset("CactusBall", 121, go => go.With<CactusBall>());
        ItemAsset("Scorpion", 122, go => go.With<Scorpion>());
        ItemAsset("Beetle", 123, go => go.With<Beetle>());
        ItemAsset("Frog", 124, go => { go.With<FrogTongue>(); go.With<Mob>(); });
        Asset("Character_Scoutmaster", "Character_Scoutmaster", go => { go.With<PhotonView>(); go.With<Character>(c => c.isBot = true); go.With<Scoutmaster>(); });
        Asset("BeeSwarm", "BeeSwarm", go => { go.With<PhotonView>(); go.With<BeeSwarm>(); });
        Asset("Tornado", "Tornado", go => { go.With<PhotonView>(); go.With<Tornado>(); });
        Asset("BugfixOnYou", "BugfixOnYou", go => { go.With<PhotonView>(); go.With<Bugfix>(); });
        mushroomZombie = Asset("MushroomZombie", "MushroomZombie", go => { go.With<PhotonView>(); go.With<MushroomZombie>(); });
        tumbleWeed = Asset("TumbleWeed", "TumbleWeed", go => {
            go.With<PhotonView>();
            go.With<Rigidbody>();
            go.With<SphereCollider>(s => { s.isTrigger = true; s.radius = 1f; });
            go.With<TumbleWeed>();
        });
        ghostBall = Asset("GhostBall", "GhostBall", go => {
            go.With<PhotonView>();
            go.With<GhostBall>(b => { b.body = Child(go, "Body", Vector3.zero).transform; b.lookOrigin = Child(go, "LookOrigin", Vector3.up * 0.3f).transform; });
        });
        voiceThief = Asset("VoiceThief", null, go => { go.With<PhotonView>(); go.With<Animator>(); go.With<Peak.Island.VoiceThief>(v => v.anim = go.GetComponent<Animator>()); });
        antiSphere = Asset("AntiSphere", null, go => { go.With<PhotonView>(); go.With<AntiSphere>(); });
        sporeCloud = Asset("SporeCloud", null, go => go.With<StatusField>(f => { f.statusType = CharacterAfflictions.STATUSTYPE.Poison; f.amountPerSecond = 0.15f; }));
        sporeCloudExplo = Asset("SporeCloudExplo", null, go => go.With<StatusField>(f => { f.statusType = CharacterAfflictions.STATUSTYPE.Spores; f.amountPerSecond = 0.3f; }));
        eruption = Asset("Eruption", null, go => {
            go.With<ParticleSystem>(p => { var main = p.main; main.startDelay = 2f; });
            go.With<Animator>();
            GameObject lava = Child(go, "Lava", Vector3.zero);
            lava.With<Lava>();
            lava.With<SphereCollider>(s => { s.isTrigger = true; s.radius = 3f; s.enabled = false; });
            lava.SetActive(false);
        });
    }

    // An item prefab, under "0_Items/" as the game keeps them, and in the item database.
    static void ItemAsset(string name, ushort id, Action<GameObject> build) => Asset(name, "0_Items/" + name, go => {
        go.With<PhotonView>();
        go.With<Rigidbody>();
        ItemDatabase.Add(go.With<Item>(i => i.itemID = id));
        build(go);
    });

    // A prefab asset: built inactive so nothing on it wakes, then handed to Resources (under path, when given).
    static GameObject Asset(string name, string path, Action<GameObject> build)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        build(go);
        Resources.AddAsset(go, path);
        go.SetActive(true);
        return go;
    }

    // ------------------------------------------------------------------ building helpers

    static T With<T>(this GameObject go, Action<T> set = null) where T : Component
    {
        T c = go.AddComponent<T>();
        set?.Invoke(c);
        return c;
    }

    static GameObject Child(GameObject parent, string name, Vector3 localPos)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPos;
        return go;
    }

    // A scene root: kept inactive while its scene is built, so everything wakes together as a loaded scene does.
    static GameObject Root(string name, Vector3 pos)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.transform.position = pos;
        return go;
    }

    static void WakeRoots()
    {
        foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects()) root.SetActive(true);
    }

    static PhotonView SceneView(this GameObject go, int viewId)
    {
        PhotonView v = go.With<PhotonView>();
        v.ViewID = viewId;
        return v;
    }
}
