// Stand-in for the game's scenes (Airport, WilIsland), built in code: plain objects carrying the components the game's code looks for; no art; not the real game.
using System;
using Peak;
using Peak.Island;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;
using SETTING = RunSettings.SETTINGTYPE;

public static partial class GameStandIn
{
    public static readonly Vector3 LuggagePosition = new Vector3(0f, 0f, 1.5f), StatuePosition = new Vector3(-4f, 0f, 0f);

    // The local character at the origin, a closed bag within reach and a scout statue further off.
    static void BuildAirport()
    {
        Root("Ground", Vector3.zero).With<Collider>();
        PlayerCharacters.SpawnAll();
        Bag("Luggage", LuggagePosition, Luggage.SpawnPool.None, 801);
        Bag("Luggage_ScoutStatue", StatuePosition, Luggage.SpawnPool.RESPAWN_COFFIN, 802).displayName = "Scout Statue";
        WakeRoots();
    }

    static Luggage Bag(string name, Vector3 pos, Luggage.SpawnPool pool, int viewId)
    {
        GameObject go = Root(name, pos);
        go.SceneView(viewId);
        go.With<Animator>();
        return go.With<Luggage>(l => l.spawnPool = pool);
    }

    // A character: a view (numbered as Photon numbers a player's first view), afflictions and the body parts.
    internal static Character MakeCharacter(string name, Vector3 pos, int viewId)
    {
        GameObject go = Root(name, pos);
        if (viewId > 0) go.SceneView(viewId);
        else go.With<PhotonView>();
        Character c = go.With<Character>(ch => ch.characterName = name);
        go.With<CharacterAfflictions>();
        Part(go, BodypartType.Hip, new Vector3(0f, 1f, 0f)).With<SphereCollider>(s => s.radius = 0.4f);
        Part(go, BodypartType.Head, new Vector3(0f, 1.6f, 0f));
        Part(go, BodypartType.Leg_L, new Vector3(-0.15f, 0.55f, 0f));
        Part(go, BodypartType.Leg_R, new Vector3(0.15f, 0.55f, 0f));
        Part(go, BodypartType.Foot_L, new Vector3(-0.15f, 0.08f, 0f));
        Part(go, BodypartType.Foot_R, new Vector3(0.15f, 0.08f, 0f));
        return c;
    }

    static GameObject Part(GameObject body, BodypartType type, Vector3 at)
    {
        GameObject go = Child(body, type.ToString(), at);
        go.With<Rigidbody>();
        go.With<Bodypart>(b => b.partType = type);
        return go;
    }

    // The island: under Map one group per biome holds a template of every hazard; then the level objects.
    static void BuildWilIsland()
    {
        GameObject map = Root("Map", Vector3.zero);
        Biome[] biomes = Array.ConvertAll((Biome.BiomeType[])Enum.GetValues(typeof(Biome.BiomeType)), t => {
            GameObject g = Child(map, t.ToString(), new Vector3(0f, 0f, 100f * (int)t));
            return g.With<Biome>(b => b.biomeType = t);
        });
        GameObject shore = Group(biomes, Biome.BiomeType.Shore), tropics = Group(biomes, Biome.BiomeType.Tropics),
            roots = Group(biomes, Biome.BiomeType.Roots), alpine = Group(biomes, Biome.BiomeType.Alpine),
            mesa = Group(biomes, Biome.BiomeType.Mesa), caldera = Group(biomes, Biome.BiomeType.Caldera), volcano = Group(biomes, Biome.BiomeType.Volcano);

        GameObject jellies = Child(shore, "Jellyfish", new Vector3(6f, 0f, 0f));
        jellies.SceneView(901);
        TriggerRelay relay = jellies.With<TriggerRelay>();
        Trigger(Child(jellies, "SlipperyJellyfish", Vector3.zero), 0.5f).With<SlipperyJellyfish>(j => j.relay = relay);
        Hazard(shore, "Urchin", new Vector3(-6f, 0f, 0f), SETTING.Hazard_Urchins, a => { a.range = 1.2f; a.knockback = 2f; a.statusAmount = 0.1f; }).With<TriggerEvent>();

        GameObject spider = Child(tropics, "Spider", new Vector3(0f, 8f, 0f));
        spider.With<PhotonView>();
        spider.With<Animator>();
        spider.With<Spider>(s => {
            s.anim = spider.GetComponent<Animator>();
            s.startPoint = Child(spider, "StartPoint", Vector3.zero).transform;
            s.dragToPoint = Child(spider, "DragToPoint", Vector3.down * 0.5f).transform;
        });
        GameObject flytrap = Trigger(Child(tropics, "VenusFlyTrap", new Vector3(6f, 0f, 0f)), 1.2f);
        flytrap.With<PhotonView>();
        flytrap.With<VenusFlyTrap>(v => { v.trapRoot = Child(flytrap, "TrapRoot", Vector3.up * 0.5f).transform; v.dragToPoint = Child(flytrap, "DragToPoint", Vector3.up * 0.3f).transform; });
        GameObject spikes = Trigger(Child(tropics, "SpikeTrap", new Vector3(-6f, 0f, 0f)), 1.5f);
        spikes.With<PhotonView>();
        spikes.With<SpikeTrap>();
        Child(tropics, "Jungle_SporeMushroom", new Vector3(0f, 0f, 6f)).With<SpawnGameObject>(s => s.toSpawn = sporeCloud);
        Child(tropics, "Jungle_SporeMushroomExplo", new Vector3(0f, 0f, -6f)).With<SpawnGameObject>(s => s.toSpawn = sporeCloudExplo);
        Child(tropics, "MushroomZombieSpawner", new Vector3(10f, 0f, 0f)).With<MushroomZombieSpawner>(s => s.mushroomZombiePrefab = mushroomZombie.GetComponent<MushroomZombie>());
        GameObject toothy = Child(tropics, "Luggage_Trap", new Vector3(-10f, 0f, 0f));
        toothy.With<Animator>();
        GameObject teeth = Child(toothy, "Teeth", Vector3.zero);
        teeth.SetActive(false);
        StatusField drowsy = Child(teeth, "DrowsyFog", Vector3.up * 0.35f).With<StatusField>(f => f.statusType = CharacterAfflictions.STATUSTYPE.Drowsy);
        teeth.With<TrickLuggage>(t => t.statusField = drowsy);
        toothy.With<Luggage>(l => { l.displayName = "Trap Luggage"; l.activateOnOpen = teeth; });

        Hazard(roots, "FlashPlant", new Vector3(6f, 0f, 0f), SETTING.EnableFlashPlants, a => { a.illegalStatus = "BLIND"; a.range = 4f; a.knockback = 0f; a.statusType = CharacterAfflictions.STATUSTYPE.Drowsy; a.statusAmount = 0.2f; });
        Child(roots, "RavenPerch", new Vector3(-6f, 3f, 0f)).With<RavenPerch>(p => p.voiceThiefPrefab = voiceThief.GetComponent<VoiceThief>());
        Child(roots, "ghosts", new Vector3(0f, 1f, 6f)).With<ParticleSystem>();
        Child(roots, "Raven Particles", new Vector3(0f, 3f, -6f)).With<ParticleSystem>();

        Hazard(alpine, "Geyser", new Vector3(6f, 0f, 0f), SETTING.Hazard_Geysers, a => { a.range = 3f; a.knockback = 8f; a.additionalVerticalKnockback = 12f; }).With<TriggerEvent>();

        GameObject weed = Object.Instantiate(tumbleWeed, mesa.transform);
        weed.name = "TumbleWeed";
        weed.transform.localPosition = new Vector3(6f, 0.5f, 0f);
        GameObject condor = Child(mesa, "Condor", new Vector3(0f, 30f, 0f));
        condor.With<PhotonView>();
        condor.With<Rigidbody>(r => r.isKinematic = true);
        condor.With<Animator>();
        GameObject carry = Trigger(Child(condor, "CarryTrigger", Vector3.down), 2f);
        carry.SetActive(false);
        condor.With<Condor>(c => { c.rb = condor.GetComponent<Rigidbody>(); c.anim = condor.GetComponent<Animator>(); c.carryTrigger = carry; });
        Child(mesa, "Antizooka", new Vector3(-6f, 0.5f, 0f)).With<Action_RaycastSpawnSomething>(a => a.prefabToSpawn = antiSphere);
        GameObject tornadoes = Child(mesa, "TornadoSpawner", new Vector3(0f, 0f, 10f));
        tornadoes.SceneView(903);
        tornadoes.With<TornadoSpawner>();
        GameObject points = Child(tornadoes, "TornadoPoints", Vector3.zero);
        for (int i = 0; i < 3; i++) Child(points, "Point", new Vector3(8f * i, 0f, 8f * (i % 2)));

        GameObject erupter = Child(volcano, "EruptionSpawner", new Vector3(0f, 0f, 10f));
        erupter.SceneView(902);
        erupter.With<EruptionSpawner>(e => e.eruption = eruption);
        Child(caldera, "GhostBallSpawner", new Vector3(-10f, 1f, 0f)).With<GhostBallSpawner>(s => s.ghostBallPrefab = ghostBall.GetComponent<GhostBall>());

        Root("MapHandler", Vector3.zero).With<MapHandler>(m => {
            m.segments = Array.ConvertAll(new[] { shore, tropics, alpine, caldera, volcano }, Segment);
            m.variantSegments = Array.ConvertAll(new[] { roots, mesa }, Segment);
        });
        GameObject level = Root("LevelGeneration", Vector3.zero);
        level.With<LevelGeneration>();
        Child(level, "BiomeSelector", Vector3.zero).With<BiomeSelector>(s => {
            s.Biomes.Add(new BiomeSelector.BiomeOption { biomeParent = alpine.GetComponent<Biome>() });
            s.Biomes.Add(new BiomeSelector.BiomeOption { biomeParent = mesa.GetComponent<Biome>() });
        });
        Root("GUIManager", Vector3.zero).With<GUIManager>();
        Root("MobManager", Vector3.zero).With<MobManager>();
        WakeRoots();
    }

    static GameObject Group(Biome[] biomes, Biome.BiomeType type) => Array.Find(biomes, b => b.biomeType == type).gameObject;

    static MapHandler.MapSegment Segment(GameObject biome) => new MapHandler.MapSegment { _biome = biome.GetComponent<Biome>().biomeType, _segmentParent = biome };

    static GameObject Trigger(GameObject go, float radius)
    {
        go.With<SphereCollider>(s => { s.isTrigger = true; s.radius = radius; });
        return go;
    }

    // A hazard switched by a run setting: its blast and its particles.
    static GameObject Hazard(GameObject parent, string name, Vector3 at, SETTING setting, Action<AOE> blast)
    {
        GameObject go = Child(parent, name, at);
        go.With<DisableBasedOnRunSettings>(d => d.disableIfSettingDisabled = setting);
        go.With(blast);
        go.With<ParticleSystem>();
        return go;
    }
}
