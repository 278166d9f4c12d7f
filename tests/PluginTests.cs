/*
 * Runs the Trapped Luggage plug-in through whole game flows in the test harness and checks what it
 * does. The small helpers drive that harness: they build setting maps, step frames, read the
 * config file and the captured log, open the roster menu and feed Photon events with code 199.
 * Each test makes its own Session, loads scenes, plays host or client, then asserts on the log
 * text, the config file, scene-load order, scene objects or character afflictions. The static Seen
 * list is shared with the Probe routine and is only non-null inside a test's try block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace TrappedLuggage.Tests;

public class PluginTests
{
    /// <summary>
    /// The plug-in's id. Leading every event payload, it marks a mod event, and it names the
    /// plug-in's Harmony patches.
    /// </summary>
    const string Magic = "telvedex.Trapped_Luggage";
    /// <summary>
    /// The suffixes that each follow "TL_Net_" as a prefab-pool key once the catalog has finished.
    /// </summary>
    static readonly string[] NetKeys = { "spider", "flytrap", "condor", "voicethief", "spiketrap", "jellyfish", "ghostball", "antisphere" };

    /// <summary>
    /// Splits "A.B=x;C.D=y" on ';' and then '=' into the map, writing into s if one is given. Later
    /// pairs overwrite earlier ones and any entry already in s.
    /// </summary>
    static Dictionary<string, string> Set(string kv, Dictionary<string, string> s = null)
    {
        s ??= new Dictionary<string, string>();
        foreach (string p in kv.Split(';', StringSplitOptions.RemoveEmptyEntries)) s[p.Split('=')[0]] = p.Split('=')[1];
        return s;
    }

    // Four traps (two of each section), weight 10 each, every bag rolls.
    static Dictionary<string, string> Mix(string kv = "") =>
        Set("AllClients.ThornsEnable=true;AllClients.Thorns_AlsoSpawnCactusBalls=false;AllClients.ArrowTrapsEnable=true;HostOnly.MandrakesEnable=true;HostOnly.TickTrapEnable=true;" + kv, Session.OnlyTrap("-"));

    /// <summary>
    /// Reads a config file into section, then key, then value, skipping blank and '#' lines.
    /// </summary>
    static Dictionary<string, Dictionary<string, string>> Cfg(string path)
    {
        var d = new Dictionary<string, Dictionary<string, string>>();
        string sec = "";
        foreach (string l in File.ReadAllLines(path).Select(x => x.Trim()).Where(x => x.Length > 0 && x[0] != '#')) {
            // A '[' line opens a new section. Other lines split at the first '=', so a value may
            // itself hold '='.
            if (l[0] == '[') d[sec = l.Trim('[', ']')] = new Dictionary<string, string>();
            else d[sec][l.Split('=')[0].Trim()] = l.Split('=', 2)[1].Trim();
        }
        return d;
    }

    /// <summary>
    /// Pulls the trap name out of each ": picked (weight=" log line: the text after the first "] "
    /// up to the next ':', such as "THORNS".
    /// </summary>
    static List<string> Picked(Session s) => s.Log.Split('\n').Where(l => l.Contains(": picked (weight=")).Select(l => l.Substring(l.IndexOf("] ") + 2).Split(':')[0]).ToList();

    /// <summary>
    /// Steps frames until done() holds or the frame cap runs out, then always runs 0.1 s more so
    /// work started in the last frame can settle.
    /// </summary>
    static void Until(Func<bool> done, int frames = 3000)
    {
        for (int i = 0; i < frames && !done(); i++) EngineLoop.Frame();
        EngineLoop.Run(0.1f);
    }

    /// <summary>
    /// Returns a list that records, in order, the name of every scene loaded after this call.
    /// </summary>
    static List<string> Loads()
    {
        var l = new List<string>();
        SceneManager.sceneLoaded += (sc, m) => l.Add(sc.name);
        return l;
    }

    /// <summary>
    /// The catalog cover counts as up only while an object named TL_CatalogCover carries a Camera.
    /// </summary>
    static bool Cover() => Session.Named("TL_CatalogCover").Any(g => g.GetComponent<Camera>() != null);

    /// <summary>
    /// Counts the plug-in's network prefabs in Photon's default pool by their "TL_Net_" key prefix.
    /// </summary>
    static int NetPrefabs() => ((DefaultPool)PhotonNetwork.PrefabPool).ResourceCache.Keys.Count(k => k.StartsWith("TL_Net_"));

    /// <summary>
    /// Presses LeftControl+Backslash only while the menu is closed, so repeated calls keep it open.
    /// The extra frame lets the text refresh before it is read.
    /// </summary>
    static string Roster()
    {
        if (!ModRosterMenu.IsOpen) { EngineLoop.Keys(KeyCode.LeftControl, KeyCode.Backslash); EngineLoop.Frame(); }
        EngineLoop.Frame();
        return Session.Named("TL_ModRosterMenu")[0].GetComponentInChildren<TextMeshProUGUI>(true).text;
    }

    /// <summary>
    /// A session that loads Airport and then joins a room as a non-master client. Actor 1 is the
    /// host, and later tests make this peer master by removing actor 1.
    /// </summary>
    static Session Client(Dictionary<string, string> settings = null)
    {
        var s = new Session(settings);
        s.LoadScene("Airport");
        PhotonStandIn.Join();
        EngineLoop.Frame();
        return s;
    }

    /// <summary>
    /// Feeds an event with code 199 from the given actor, then runs one frame so the plug-in's
    /// handler sees it.
    /// </summary>
    static void Deliver(int sender, params object[] items) { PhotonStandIn.Deliver(sender, 199, items); EngineLoop.Frame(); }

    /// <summary>
    /// A geyser-clone event as the host would send it. The items are passed through unchanged.
    /// </summary>
    static object[] GeyserClone() => new object[] { Magic, 2, (byte)3, (byte)9, 0f, 0f, 3f, 0f, 0f, 0f, 1f, 0, 0f, 0f, 0f };

    /// <summary>
    /// Null when no geyser clone with an AOE exists. Otherwise it is that AOE's knockback, which
    /// the tests compare at 16 for multiplier 2 and 24 for multiplier 3.
    /// </summary>
    static float? GeyserKnockback() => Session.Named("Geyser_TrappedLuggage").Select(g => g.GetComponent<AOE>()).FirstOrDefault(a => a != null)?.knockback;

    // What the post-cache probe saw, once per catalog.
    sealed record Snap(string Scene, bool Cover, int NetKeys, bool Map, bool Gui, bool Mob, int Biomes);
    /// <summary>
    /// Static so the static Probe routine can write to it. Each test clears it in finally, so
    /// catalogs in later sessions record nothing.
    /// </summary>
    static List<Snap> Seen;

    /// <summary>
    /// Registered as the post-cache routine. Each run records one Snap of the scene, cover, network
    /// prefabs, managers and biome count, then yields once.
    /// </summary>
    static IEnumerator Probe()
    {
        if (Seen == null) yield break;
        Seen.Add(new Snap(SceneManager.GetActiveScene().name, Cover(), NetPrefabs(), MapHandler.Exists, GUIManager.instance != null, MobManager.instance != null,
            UnityEngine.Object.FindObjectsByType<Biome>(FindObjectsSortMode.None).Length));
        yield return null;
    }

    // ------------------------------------------------------------------ the jobs

    [Fact]
    public void LoadWritesConfigMigratesAndPatchesUnloadUnpatches()
    {
        // The old HostOnly keys are written before load so the test can check how they are
        // migrated.
        using var s = new Session(Set("HostOnly.TrapRespawnCoffin=true;HostOnly.MaxTrapsPerLuggage=3"));
        Assert.Same(s.Plugin, TrappedLuggagePlugin.Instance);
        var c = Cfg(s.ConfigPath);
        foreach (string t in Session.HostOnlyTraps) Assert.True(c["HostOnly"].ContainsKey(t + "Enable") && c["HostOnly"].ContainsKey(t + "_ChancePercent"), t);
        foreach (string t in Session.AllClientsTraps) Assert.True(c["AllClients"].ContainsKey(t + "Enable") && c["AllClients"].ContainsKey(t + "_ChancePercent"), t);
        Assert.Equal("10", c["General"]["TrapChancePercent"]);
        // MaxTrapsPerLuggage stays at its default of 1 and does not take the old value 3.
        // TrapChancePercent defaults to 10.
        Assert.Equal("1", c["General"]["MaxTrapsPerLuggage"]);
        Assert.Equal("Backslash", c["General"]["RosterMenuKey"]);
        Assert.Equal("true", c["HostOnly"]["EnableHostOnlyTraps"]);
        Assert.Equal("true", c["AllClients"]["EnableAllClientsTraps"]);
        Assert.Equal("0", c["HostOnly"]["Dynamite_FuseSeconds"]);
        Assert.Equal("1", c["AllClients"]["Geysers_KnockbackMultiplier"]);
        // The old coffin key set to true carries over as the General statue setting, and both old
        // keys then leave HostOnly.
        Assert.Equal("true", c["General"]["TrapRespawnStatue"]);
        Assert.False(c["HostOnly"].ContainsKey("TrapRespawnCoffin"));
        Assert.False(c["HostOnly"].ContainsKey("MaxTrapsPerLuggage"));
        var open = AccessTools.Method(typeof(Luggage), "OpenLuggageRPC");
        var load = AccessTools.Method(typeof(LoadingScreenHandler), "LoadSceneProcess");
        Assert.Contains(Magic, Harmony.GetPatchInfo(open).Owners);
        Assert.Contains(Magic, Harmony.GetPatchInfo(load).Owners);
        // Unloading must clear Instance and remove both patches. Dispose calls UnloadAll again
        // afterwards.
        BepInEx.Bootstrap.Chainloader.UnloadAll();
        Assert.Null(TrappedLuggagePlugin.Instance);
        // GetPatchInfo can give null once a method has no patches left, so an empty list stands in
        // for that case.
        Assert.DoesNotContain(Magic, Harmony.GetPatchInfo(open)?.Owners ?? (IEnumerable<string>)new string[0]);
        Assert.DoesNotContain(Magic, Harmony.GetPatchInfo(load)?.Owners ?? (IEnumerable<string>)new string[0]);
    }

    [Fact]
    public void MasterOpeningBagRollsItsTrapButNotOnTheStatue()
    {
        // The first Open uses the plain bag and the Thorns trap puts four thorns on the local
        // character. Opening the statue bag adds none, and the log holds just one pick.
        using var s = new Session(Session.OnlyTrap("Thorns")).HostInAirport();
        s.Open();
        Assert.Equal(4, Session.Me.refs.afflictions.thornCount);
        s.Open("Luggage_ScoutStatue");
        Assert.Equal(4, Session.Me.refs.afflictions.thornCount);
        Assert.Equal(new[] { "THORNS" }, Picked(s));
    }

    [Theory]
    [InlineData("screen")]
    [InlineData("LoadScene")]
    [InlineData("LoadSceneAsync")]
    public void CatalogRunsUnderCoverBeforeFirstAirport(string how)
    {
        // The three cases reach Airport through the loading screen, a direct LoadScene and
        // LoadSceneAsync.
        using var s = new Session();
        TrappedLuggagePlugin.RegisterWilIslandPostCacheRoutine(Probe);
        Seen = new List<Snap>();
        var loads = Loads();
        try {
            if (how == "screen") s.LoadScene("Airport");
            else if (how == "LoadScene") SceneManager.LoadScene("Airport", LoadSceneMode.Single);
            else SceneManager.LoadSceneAsync("Airport");
            // Waits until WilIsland has loaded and the last load is Airport again.
            Until(() => loads.LastOrDefault() == "Airport" && loads.Contains("WilIsland"));
            // With LoadSceneAsync, Airport is loaded first and the catalog runs from there. The
            // other two paths load WilIsland before Airport.
            Assert.Equal(how == "LoadSceneAsync" ? new[] { "Airport", "WilIsland", "Airport" } : new[] { "WilIsland", "Airport" }, loads);
            var snap = Assert.Single(Seen);
            // The probe ran inside WilIsland with the cover up and no network prefabs registered
            // yet. Afterwards the cover is gone and all eight keys are in the pool.
            Assert.Equal(("WilIsland", true, 0), (snap.Scene, snap.Cover, snap.NetKeys));
            Assert.False(Cover());
            foreach (string k in NetKeys) Assert.True(((DefaultPool)PhotonNetwork.PrefabPool).ResourceCache.ContainsKey("TL_Net_" + k), k);
        } finally { Seen = null; }
    }

    // WilIsland loaded as a level (no Airport, so no catalog): every level hook scrapes, the first (MapHandler.Awake) from an empty cache.
    [Fact]
    public void HooksCacheHazardsWhenALevelLoadsOutsideTheCatalog()
    {
        using var s = new Session();
        s.LoadScene("WilIsland");
        // The first scrape line without "WilIsland:" in it must come from MapHandler.Awake and
        // start from a cache of 0.
        var scrapes = s.Log.Split('\n').Where(l => l.Contains("Hazard proto scrape (")).ToList();
        string first = scrapes.First(l => !l.Contains("WilIsland:"));
        Assert.Contains("(MapHandler.Awake): settings=", first);
        Assert.Contains("(was 0), trapProtos=", first);
        Assert.Contains("spider,", first);
        foreach (string hook in new[] { "InitializeMap", "LevelGeneration.Run", "RandomizeBiomeVariants", "LevelGeneration.Generate" })
            Assert.Single(scrapes, l => l.Contains("(" + hook + ")"));
        // BiomeSelector.Select scrapes twice, and each of the four other hooks scrapes exactly
        // once.
        Assert.Equal(2, scrapes.Count(l => l.Contains("(BiomeSelector.Select)")));
    }

    [Fact]
    public void CatalogSkipsWilIslandsOwnBehavioursButALaterLoadRunsThem()
    {
        using var s = new Session();
        TrappedLuggagePlugin.RegisterWilIslandPostCacheRoutine(Probe);
        Seen = new List<Snap>();
        try {
            s.LoadScene("Airport");
            var snap = Assert.Single(Seen);
            // During the catalog, WilIsland's map, GUI and mob managers never start, and 7 biomes
            // are present.
            Assert.Equal((false, false, false, 7), (snap.Map, snap.Gui, snap.Mob, snap.Biomes));
            Assert.Contains("Skipping WilIsland MapHandler.Awake during catalog scrape.", s.Log);
            // A later ordinary WilIsland load creates all three managers and keeps 3 biomes. The
            // post-cache routine does not run again, so Seen stays at one entry.
            s.LoadScene("WilIsland");
            Assert.True(MapHandler.Exists && GUIManager.instance != null && MobManager.instance != null);
            Assert.Equal(3, UnityEngine.Object.FindObjectsByType<Biome>(FindObjectsSortMode.None).Length);
            Assert.Single(Seen);
        } finally { Seen = null; }
    }

    [Fact]
    public void PostCacheRoutineRunsOnceDuringTheCatalogNullRefused()
    {
        using var s = new Session();
        // A null routine is refused. Registering the same routine twice still returns true, yet it
        // runs only once.
        Assert.False(TrappedLuggagePlugin.RegisterWilIslandPostCacheRoutine(null));
        Assert.True(TrappedLuggagePlugin.RegisterWilIslandPostCacheRoutine(Probe));
        Assert.True(TrappedLuggagePlugin.RegisterWilIslandPostCacheRoutine(Probe));
        Seen = new List<Snap>();
        var loads = Loads();
        try {
            s.LoadScene("Airport");
            var snap = Assert.Single(Seen);
            Assert.Equal("WilIsland", snap.Scene);
            Assert.Equal(new[] { "WilIsland", "Airport" }, loads);
        } finally { Seen = null; }
    }

    [Fact]
    public void HostSendsSettingsAndModdedClientUsesThem()
    {
        string sent;
        using (var h = new Session(Set("AllClients.Geysers_KnockbackMultiplier=3")).HostInAirport()) {
            // On hosting, exactly one settings event (code 2) goes to Others and carries the local
            // multiplier as a float.
            sent = Assert.Single(h.SentEvents(), e => e.Contains(" b2 ") && e.EndsWith("-> Others"));
            Assert.Contains("\"AllClients.Geysers_KnockbackMultiplier\" 3f", sent);
            PhotonStandIn.PeerEnters(2, "Bob");
            // A peer who joins later gets its own copy of the settings, addressed to actor 2 only.
            Assert.Single(h.SentEvents(), e => e.Contains(" b2 ") && e.EndsWith("-> Actors 2"));
            Assert.Contains("Bob: no mod", Roster());
            // Bob counts as modded only after his code-5 event arrives.
            Deliver(2, Magic, 2, (byte)5);
            Assert.Contains("Bob: has the mod", Roster());
        }
        using var c = Client(Set("AllClients.Geysers_KnockbackMultiplier=2"));
        // The client's local multiplier is 2, but the host's 3 applies, so knockback reads 24
        // rather than 16.
        c.Receive(1, sent);
        Deliver(1, GeyserClone());
        Assert.Equal(24f, GeyserKnockback());
        Assert.Contains("Host: has the mod", Roster());
        // Once the host leaves, the client becomes master and sends its own settings, with value
        // 2f.
        PhotonStandIn.PeerLeaves(1);
        Assert.Single(c.SentEvents(), e => e.StartsWith("[Photon] event 2 199 ") && e.Contains(" b2 ") && e.Contains("\"AllClients.Geysers_KnockbackMultiplier\" 2f"));
    }

    // ------------------------------------------------------------------ rules: the roll

    [Theory]
    [InlineData("General.MaxTrapsPerLuggage=0", 0, "")]
    [InlineData("General.MaxTrapsPerLuggage=1", 1, "")]
    [InlineData("General.MaxTrapsPerLuggage=3", 3, "")]
    [InlineData("General.MaxTrapsPerLuggage=-1", 4, "")]
    [InlineData("General.MaxTrapsPerLuggage=-1;General.TrapChancePercent=0", 0, "")]
    [InlineData("General.MaxTrapsPerLuggage=-1;AllClients.Thorns_ChancePercent=0", 3, "THORNS")]
    [InlineData("General.MaxTrapsPerLuggage=-1;HostOnly.EnableHostOnlyTraps=false", 2, "MANDRAKES,TICK TRAP")]
    [InlineData("General.MaxTrapsPerLuggage=-1;AllClients.EnableAllClientsTraps=false", 2, "THORNS,ARROW TRAPS")]
    public void RollPicksDistinctEligibleTypesUpToTheCap(string settings, int count, string never)
    {
        // Mix turns on four traps, so a cap of -1 picks all 4. With Thorns at chance 0, three are
        // picked and THORNS is never among them.
        using var s = new Session(Mix(settings)).HostInAirport();
        s.Open();
        var picked = Picked(s);
        Assert.Equal(count, picked.Count);
        Assert.Equal(count, picked.Distinct().Count());
        foreach (string n in never.Split(',', StringSplitOptions.RemoveEmptyEntries)) Assert.DoesNotContain(n, picked);
    }

    // Weights 19:1 over 100 bags; the heavy type comes later in the list, so a first-wins pick fails too.
    [Fact]
    public void WeightedPickFollowsTheWeights()
    {
        // Seed 7 keeps the run repeatable. The default cap of 1 gives one pick per open, so 100
        // opens give 100 picks.
        using var s = new Session(Set("AllClients.ArrowTrapsEnable=true;AllClients.ArrowTraps_ChancePercent=19;AllClients.Thorns_ChancePercent=1;AllClients.Thorns_AlsoSpawnCactusBalls=false", Session.OnlyTrap("Thorns")), seed: 7).HostInAirport();
        Luggage bag = s.Bag();
        for (int i = 0; i < 100; i++) {
            // The state goes back to Closed so the same bag can be opened again.
            bag.state = Luggage.LuggageState.Closed;
            bag.OpenLuggageRPC(true);
            EngineLoop.Frame();
        }
        var picked = Picked(s);
        Assert.Equal(100, picked.Count);
        // A 19:1 weighting predicts about 95 of 100. The range allows for sampling spread but
        // rules out an even or first-wins pick.
        Assert.InRange(picked.Count(p => p == "ARROW TRAPS"), 85, 99);
    }

    // At 50 %, stopping at the first miss gives one trap twice as often as three or more; rolling on past a miss gives the reverse.
    [Fact]
    public void ExtraTrapsStopAtTheFirstMiss()
    {
        using var s = new Session(Mix("General.TrapChancePercent=50;General.MaxTrapsPerLuggage=-1"), seed: 3).HostInAirport();
        Luggage bag = s.Bag();
        var sizes = new List<int>();
        // before is updated in the loop's increment, so each open's new pick count is the log
        // total minus the total after the previous open. Opens that pick nothing are not recorded.
        for (int i = 0, before = 0; i < 200; i++, before = Picked(s).Count) {
            bag.state = Luggage.LuggageState.Closed;
            bag.OpenLuggageRPC(true);
            EngineLoop.Frame();
            if (Picked(s).Count > before) sizes.Add(Picked(s).Count - before);
        }
        Assert.True(sizes.Count(n => n == 1) > sizes.Count(n => n >= 3), string.Join(",", sizes));
    }

    [Theory]
    [InlineData("Luggage_ScoutStatue", true, false, false)]
    [InlineData("Bag", true, false, false)]
    [InlineData("Luggage_Coffin", false, false, false)]
    [InlineData("Luggage_ScoutStatue", true, true, true)]
    public void StatueAndCoffinBagsRollOnlyWhenAllowed(string name, bool coffinPool, bool allowed, bool rolls)
    {
        // The statue bag is renamed and its spawn pool changed, so each case tests the name and
        // the pool apart.
        using var s = new Session(Set("General.TrapRespawnStatue=" + allowed.ToString().ToLowerInvariant(), Session.OnlyTrap("Thorns"))).HostInAirport();
        Luggage bag = s.Bag("Luggage_ScoutStatue");
        bag.name = name;
        bag.spawnPool = coffinPool ? Luggage.SpawnPool.RESPAWN_COFFIN : Luggage.SpawnPool.None;
        s.Open(bag.name);
        Assert.Equal(rolls ? 4 : 0, Session.Me.refs.afflictions.thornCount);
    }

    [Fact]
    public void OnlyTheMasterRollsAndOnlyForItemOpens()
    {
        // As a client, neither an item open nor a direct HandleLuggageOpened call rolls anything.
        using var s = Client(Session.OnlyTrap("Thorns"));
        s.Open();
        TrappedLuggagePlugin.HandleLuggageOpened(s.Bag(), Session.Me);
        // With the host gone this peer is master, but an open with spawnItems false must still
        // skip the trap check altogether.
        PhotonStandIn.PeerLeaves(1);
        Luggage bag = s.Bag("Luggage_ScoutStatue");
        bag.name = "Bag2";
        bag.spawnPool = Luggage.SpawnPool.None;
        bag.state = Luggage.LuggageState.Closed;
        bag.OpenLuggageRPC(false);
        EngineLoop.Frame();
        Assert.Equal(0, Session.Me.refs.afflictions.thornCount);
        Assert.DoesNotContain("Luggage trap check", s.Log);
        bag.state = Luggage.LuggageState.Closed;
        // The renamed bag has no coffin pool, so the master's item open rolls and puts four thorns
        // on the character.
        s.Open("Bag2");
        Assert.Equal(4, Session.Me.refs.afflictions.thornCount);
    }

    // ------------------------------------------------------------------ rules: host settings and events

    [Theory]
    [InlineData(3f, 24f)]
    [InlineData(3, 24f)]
    [InlineData("many", 16f)]
    public void HostValueIsConvertedOrFallsBackToLocal(object hostValue, float knockback)
    {
        using var c = Client(Set("AllClients.Geysers_KnockbackMultiplier=2"));
        // A float or int host value converts and gives 24. The text "many" cannot convert, so the
        // local 2 gives 16.
        Deliver(1, Magic, 2, (byte)2, "AllClients.Geysers_KnockbackMultiplier", hostValue);
        Deliver(1, GeyserClone());
        Assert.Equal(knockback, GeyserKnockback());
    }

    [Fact]
    public void PluginLoadedInsideARoomAnnouncesItselfAndSendsSettings()
    {
        // The room is hosted before the plug-in loads, so loading alone must send the announce and
        // the settings.
        using var s = new Session(load: false);
        PhotonStandIn.Host();
        s.Load();
        Assert.Contains(s.SentEvents(), e => e.EndsWith(" 2 b5 -> Others"));
        Assert.Contains(s.SentEvents(), e => e.Contains(" 2 b2 \"") && e.EndsWith("-> Others"));
    }

    [Fact]
    public void NewMasterUsesItsOwnSettings()
    {
        using var c = Client(Set("AllClients.Geysers_KnockbackMultiplier=2", Session.OnlyTrap("Geysers")));
        // The old host had disabled Geysers and set 3. After it leaves, the new master's own
        // settings rule, so the geyser spawns with multiplier 2 and knockback 16.
        Deliver(1, Magic, 2, (byte)2, "AllClients.GeysersEnable", false, "AllClients.Geysers_KnockbackMultiplier", 3f);
        PhotonStandIn.PeerLeaves(1);
        c.Open();
        Assert.Equal(16f, GeyserKnockback());
    }

    [Fact]
    public void OnEventIgnoresForeignShortAndNonMasterEvents()
    {
        using var c = Client(Set("AllClients.Geysers_KnockbackMultiplier=2"));
        PhotonStandIn.PeerEnters(3, "Carl");
        // Actor 3 is not master. A foreign tag, 1 in place of 2, or a payload missing its code all
        // leave Carl unmodded.
        Deliver(3, "other.mod", 2, (byte)5);
        Deliver(3, Magic, 1, (byte)5);
        Deliver(3, Magic, 2);
        Assert.Contains("Carl: no mod", Roster());
        // Carl's code-5 event marks him modded, but his settings and geyser clone are ignored.
        // Only the clone from actor 1 spawns, using the local 2.
        Deliver(3, Magic, 2, (byte)2, "AllClients.Geysers_KnockbackMultiplier", 3f);
        Deliver(3, GeyserClone());
        Assert.Null(GeyserKnockback());
        Assert.Contains("Carl: has the mod", Roster());
        Deliver(1, GeyserClone());
        Assert.Equal(16f, GeyserKnockback());
    }

    // ------------------------------------------------------------------ rules: config and catalog flags

    [Fact]
    public void SavedStatueSettingWinsOverTheOldCoffinKey()
    {
        // The statue key is already saved as false, so the old coffin key set to true does not
        // overwrite it, and the coffin key is removed.
        using var s = new Session(Set("HostOnly.TrapRespawnCoffin=true;General.TrapRespawnStatue=false"));
        var c = Cfg(s.ConfigPath);
        Assert.Equal("false", c["General"]["TrapRespawnStatue"]);
        Assert.False(c["HostOnly"].ContainsKey("TrapRespawnCoffin"));
    }

    [Fact]
    public void CatalogRunsOncePerSession()
    {
        // Airport is reached three times in three different ways, and WilIsland is loaded for the
        // catalog only the first time.
        using var s = new Session();
        var loads = Loads();
        s.LoadScene("Airport");
        s.LoadScene("Title");
        SceneManager.LoadScene("Airport", LoadSceneMode.Single);
        Until(() => SceneManager.GetActiveScene().name == "Airport");
        SceneManager.LoadSceneAsync("Title");
        Until(() => SceneManager.GetActiveScene().name == "Title");
        SceneManager.LoadSceneAsync("Airport");
        Until(() => SceneManager.GetActiveScene().name == "Airport", 60);
        Assert.Single(loads, "WilIsland");
        Assert.Equal(3, loads.Count(l => l == "Airport"));
    }

    // A game build without WilIsland: the catalog fails, warns and is tried again once the scene exists.
    [Fact]
    public void FailedWilIslandLoadWarnsResetsAndRetries()
    {
        // After the session boots, the engine is reset and only Title and Airport are registered.
        // WilIsland is therefore absent when the plug-in loads.
        using var s = new Session(load: false);
        EngineLoop.Reset();
        SceneManager.AddBuildScene("Title", GameStandIn.ScenePath("Title"), () => new GameObject("TitleScreen"));
        SceneManager.AddBuildScene("Airport", GameStandIn.ScenePath("Airport"), () => new GameObject("Gate"));
        s.Load();
        var loads = Loads();
        SceneManager.LoadSceneAsync("Airport");
        // The failed catalog warns and leaves no cover behind.
        Until(() => s.Log.Contains("could not load WilIsland"), 60);
        Assert.Contains("[Warning:Trapped Luggage] Catalog sandwich: could not load WilIsland.", s.Log);
        Assert.False(Cover());
        SceneManager.AddBuildScene("WilIsland", GameStandIn.ScenePath("WilIsland"), () => new GameObject("Map"));
        SceneManager.LoadSceneAsync("Title");
        Until(() => SceneManager.GetActiveScene().name == "Title");
        SceneManager.LoadSceneAsync("Airport");
        // Once WilIsland exists, the next trip to Airport runs the catalog. The Airport,
        // WilIsland, Airport order matches the LoadSceneAsync path.
        Until(() => loads.Count == 5, 600);
        Assert.Equal(new[] { "Airport", "Title", "Airport", "WilIsland", "Airport" }, loads);
    }
}
