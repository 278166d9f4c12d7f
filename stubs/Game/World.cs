// Stand-in for the game's own classes (run settings, map, level generation, biomes, loading screen): plain data and behaviour the plug-in's code runs on; not the real game.
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;
using Random = UnityEngine.Random;

namespace Zorro.Core
{
    public partial class Singleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        public static T Instance { get; protected set; }
        public static bool Exists => Instance != null;
    }
}

public partial class RunSettings
{
    // One hazard's settings share its number.
    public enum SETTINGTYPE
    {
        Hazard_Jellyfish = 1000, Hazard_Urchins = 1100, EnableUrchin = 1100, UrchinsInjurs = 1100, Hazard_Crabs = 1300,
        Hazard_Beehives = 1400, Hazard_Spiders = 1600, Hazard_Zombies = 1800, EnableFlashPlants = 1950,
        Hazard_Geysers = 2000, EnableGeyser = 2000, Hazard_Dynamite = 2100, Hazard_Tumbleweeds = 2175, Hazard_Thorns = 2200,
        Hazard_Scorpions = 2300, Hazard_Condors = 2750, EndlessCondor = 2750, Hazard_Tornadoes = 2900, Hazard_Eruptions = 3000,
        Hazard_FlyTraps = 3300,
    }

    static readonly Dictionary<SETTINGTYPE, int> values = new Dictionary<SETTINGTYPE, int>();

    public static int GetValue(SETTINGTYPE setting) => values.TryGetValue(setting, out int v) ? v : 1;
    public static void SetValue(SETTINGTYPE setting, int value) => values[setting] = value;
    public static bool IsEnabled(SETTINGTYPE setting) => GetValue(setting) != 0;
}

public partial class DisableBasedOnRunSettings : MonoBehaviour
{
    public RunSettings.SETTINGTYPE disableIfSettingDisabled;

    private void Start() { if (!RunSettings.IsEnabled(disableIfSettingDisabled)) gameObject.SetActive(false); }
}

public partial class SpawnGameObject : MonoBehaviour
{
    public GameObject toSpawn;

    public void Go()
    {
        if (toSpawn != null) Instantiate(toSpawn, transform.position, transform.rotation).SetActive(true);
    }
}

public partial class TriggerEvent : MonoBehaviour
{
    public bool hasTriggered, hasActivated;

    private void OnTriggerEnter(Collider other)
    {
        if (CharacterRagdoll.TryGetCharacterFromCollider(other, out Character _)) Trigger();
    }

    // Fires once: the hazard's blasts go off and its effects play.
    public void Trigger()
    {
        if (hasTriggered) return;
        hasTriggered = hasActivated = true;
        foreach (AOE aoe in GetComponentsInChildren<AOE>()) aoe.Explode();
        foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>()) ps.Play(true);
    }
}

public partial class Lava : MonoBehaviour
{
    public float range = 3f, heatPerSecond = 0.2f, startedAt = -1f;

    public void Start() => startedAt = Time.time;

    private void Update()
    {
        foreach (Character c in Character.AllCharacters)
            if (c != null && c.IsLocal && c.refs.afflictions != null && Vector3.Distance(c.transform.position, transform.position) < range)
                c.refs.afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Hot, heatPerSecond * Time.deltaTime);
    }
}

public partial class EruptionSpawner : MonoBehaviourPun
{
    public GameObject eruption;
    public float interval = 90f, eruptionLifetime = 30f, nextEruption;

    private void Start() => nextEruption = Time.time + interval;

    // The master erupts the volcano every interval seconds.
    private void Update()
    {
        if (Time.time < nextEruption || !PhotonNetwork.IsMasterClient) return;
        nextEruption = Time.time + interval;
        Game.Rpc(photonView, this, nameof(RPCA_SpawnEruption), transform.position);
    }

    [PunRPC]
    public void RPCA_SpawnEruption(Vector3 position)
    {
        if (eruption == null) return;
        GameObject go = Instantiate(eruption, position, Quaternion.LookRotation(Vector3.up));
        go.SetActive(true);
        Destroy(go, eruptionLifetime);
    }
}

public partial class Biome : MonoBehaviour
{
    public enum BiomeType { Shore, Tropics, Roots, Alpine, Mesa, Caldera, Volcano }

    public BiomeType biomeType;
}

public partial class BiomeSelector : MonoBehaviour
{
    [Serializable]
    public partial class BiomeOption
    {
        public Biome biomeParent;
    }

    public List<BiomeOption> Biomes = new List<BiomeOption>();

    public void Select()
    {
        if (Biomes.Count == 0) return;
        BiomeOption pick = Biomes[Random.Range(0, Biomes.Count)];
        if (pick != null && pick.biomeParent != null) Select(pick.biomeParent.biomeType);
    }

    // Shows the options of that biome and hides the others.
    public void Select(Biome.BiomeType biomeType)
    {
        foreach (BiomeOption o in Biomes)
            if (o != null && o.biomeParent != null) o.biomeParent.gameObject.SetActive(o.biomeParent.biomeType == biomeType);
    }
}

public partial class MapHandler : Singleton<MapHandler>
{
    [Serializable]
    public partial class MapSegment
    {
        public Biome.BiomeType _biome;
        public GameObject _segmentParent;
    }

    public MapSegment[] segments = new MapSegment[0], variantSegments = new MapSegment[0];
    public int currentSegment;

    private void Awake() => Instance = this;

    private void Start() => InitializeMap();

    // The climb starts in the first segment: it is shown, the later ones wait hidden.
    public void InitializeMap()
    {
        currentSegment = 0;
        for (int i = 0; i < segments.Length; i++)
            if (segments[i] != null && segments[i]._segmentParent != null) segments[i]._segmentParent.SetActive(i == 0);
    }
}

public partial class LevelGeneration : MonoBehaviour
{
    private void Start() => Run();

    public void Run()
    {
        RandomizeBiomeVariants();
        Generate();
    }

    public void RandomizeBiomeVariants()
    {
        foreach (BiomeSelector selector in GetComponentsInChildren<BiomeSelector>(true)) selector.Select();
    }

    public void Generate()
    {
        foreach (PropSpawner spawner in GetComponentsInChildren<PropSpawner>(true)) spawner.Spawn();
    }
}

public partial class PropSpawner : MonoBehaviour
{
    public GameObject[] props = new GameObject[0];
    public float radius = 5f;

    // Places one of each prop at a random spot around the spawner.
    public void Spawn()
    {
        foreach (GameObject prop in props)
        {
            if (prop == null) continue;
            Vector3 at = transform.position + new Vector3(Random.Range(-radius, radius), 0f, Random.Range(-radius, radius));
            Instantiate(prop, at, Quaternion.identity, transform).SetActive(true);
        }
    }
}

public partial class GUIManager : MonoBehaviour
{
    public static GUIManager instance;

    private void Awake() => instance = this;
}

public partial class LoadingScreenHandler : Singleton<LoadingScreenHandler>
{
    public bool loading;

    private void Awake()
    {
        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    public void Load(string sceneName)
    {
        if (!loading) StartCoroutine(Loading(LoadSceneProcess(sceneName, true, true, 0f)));
    }

    IEnumerator Loading(IEnumerator process)
    {
        loading = true;
        yield return process;
        loading = false;
    }

    public IEnumerator LoadSceneProcess(string sceneName, bool networked, bool yieldForCharacterSpawn, float extraYieldTimeOnEnd)
    {
        AsyncOperation op = SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Single);
        if (op == null)
        {
            Debug.LogError("Loading screen: no scene '" + sceneName + "'.");
            yield break;
        }
        while (!op.isDone) yield return null;
        for (float waited = 0f; yieldForCharacterSpawn && Character.localCharacter == null && waited < 5f; waited += Time.deltaTime)
            yield return null;
        if (extraYieldTimeOnEnd > 0f) yield return new WaitForSeconds(extraYieldTimeOnEnd);
    }
}

public static partial class HelperFunctions
{
    public enum LayerType { TerrainMap, Terrain }

    public static float FlatDistance(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, 0f, a.z - b.z).magnitude;

    // Casts straight down: the ground is the highest solid, non-character collider below the point.
    // The stand-in has no terrain shapes, so each such collider is a level floor at its height.
    public static Vector3 GetGroundPos(Vector3 from, LayerType layerType, float radius)
    {
        Vector3 best = from;
        float bestY = float.NegativeInfinity;
        foreach (Collider c in UnityEngine.Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
        {
            if (c.isTrigger || !c.enabled || c.GetComponentInParent<Character>() != null) continue;
            float y = c.transform.position.y;
            if (y <= from.y && y > bestY) { bestY = y; best = new Vector3(from.x, y, from.z); }
        }
        return best;
    }
}
