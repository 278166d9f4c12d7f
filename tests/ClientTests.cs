using System;
using System.Collections.Generic;
using System.Linq;
using Peak.Island;
using Photon.Pun;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using S = CharacterAfflictions.STATUSTYPE;

namespace TrappedLuggage.Tests;

public class ClientTests
{
    // A game prefab pool that is not PUN's DefaultPool: Fail finds nothing, Throw fails every load.
    sealed class Pool : IPunPrefabPool
    {
        /// <summary>
        /// Loads go through PUN's DefaultPool only when neither flag is set.
        /// </summary>
        readonly DefaultPool inner = new DefaultPool();
        public bool Fail, Throw;
        public GameObject Instantiate(string id, Vector3 p, Quaternion r) => Throw ? throw new InvalidOperationException("pool down") : Fail ? null : inner.Instantiate(id, p, r);
        public void Destroy(GameObject go) => Object.Destroy(go);
    }

    /// <summary>
    /// First throws when no live character has that name, so a test fails at once if a peer's
    /// character is missing.
    /// </summary>
    static Character Char(string name) => Character.AllCharacters.First(c => c != null && c.characterName == name);
    static Character Me => Session.Me;
    /// <summary>
    /// Single throws unless exactly one such component is found, so this also checks the count.
    /// </summary>
    static T One<T>() where T : Component => Object.FindObjectsByType<T>(FindObjectsSortMode.None).Single();
    /// <summary>
    /// Counts non-overlapping occurrences: "a x b x" split on "x" gives three pieces, so the count
    /// is 2.
    /// </summary>
    static int Count(string log, string text) => log.Split(text).Length - 1;

    /// <summary>
    /// Starts from the config Session.OnlyTrap gives for the prefix and overrides keys from
    /// "Key=Value" strings. The key is the text before the first '=', the value the text between
    /// the first and second '='. For example, "AllClients.Flytraps_CountMax=1" sets that key to
    /// "1".
    /// </summary>
    static Dictionary<string, string> Cfg(string prefix, params string[] kv)
    {
        var cfg = Session.OnlyTrap(prefix);
        foreach (string s in kv) cfg[s.Split('=')[0]] = s.Split('=')[1];
        return cfg;
    }

    /// <summary>
    /// Takes the text after the first "199 " in a sent-event line (199 is also the code Deliver is
    /// given for the mod's events) up to the last " -&gt;" and parses it into the payload array.
    /// Tests read index 3 as the dynamite's view id, indices 3 to 5 as the eruption spot, and 6 and
    /// 7 as its timing.
    /// </summary>
    static object[] Items(string line)
    {
        string body = line.Substring(line.IndexOf("199 ") + 4);
        return PhotonStandIn.ParseItems(body.Substring(0, body.LastIndexOf(" ->")));
    }

    /// <summary>
    /// A positive viewId overwrites the clone's PhotonView.ViewID, so the prefab must carry a
    /// PhotonView in that case. The dynamite test uses this to give a world dynamite the trap's id
    /// or the next id.
    /// </summary>
    static T Spawn<T>(string path, Vector3 at, int viewId = 0) where T : Component
    {
        GameObject go = Object.Instantiate(Resources.Load<GameObject>(path), at, Quaternion.identity);
        if (viewId > 0) go.GetComponent<PhotonView>().ViewID = viewId;
        return go.GetComponent<T>();
    }

    // The host opens the bag with its pool finding nothing, so it builds local clones and sends them; peer 2 (Alice)
    // opens it, standing where the client's own character stands.
    static List<string> HostSends(Dictionary<string, string> cfg)
    {
        // The value HostInAirport returns is disposed when this method returns, so the host
        // session is gone before any client session is made.
        using var s = new Session(cfg).HostInAirport();
        PhotonStandIn.PeerEnters(2, "Alice");
        EngineLoop.Frame();
        Me.transform.position = new Vector3(0f, 0f, -30f);
        Char("Alice").transform.position = Vector3.zero;
        PhotonNetwork.PrefabPool = new Pool { Fail = true };
        s.Open("Luggage", 2f);
        // Only lines containing " b3 " are kept; callers filter further by " b{kind} " for one
        // clone kind.
        return s.SentEvents().Where(l => l.Contains(" b3 ")).ToList();
    }

    // A modded client (actor 2) in the Airport receives the host's clone events.
    static Session ClientGets(List<string> lines, float seconds = 0.5f, Action before = null)
    {
        // The session starts with no config. If anything throws before it is returned, it is
        // disposed and the exception is rethrown, so a failed setup leaves no session alive.
        var c = new Session();
        try {
            c.LoadScene("Airport");
            PhotonStandIn.Join();
            EngineLoop.Frame();
            // The before action runs after the join and one frame but before any event arrives.
            // Tests use it to place characters or to check that no clone exists yet.
            before?.Invoke();
            // Every line arrives as from actor 1, the sender the tests treat as master.
            foreach (string l in lines) c.Receive(1, l);
            EngineLoop.Run(seconds);
            return c;
        } catch { c.Dispose(); throw; }
    }

    static void Press(params KeyCode[] keys)
    {
        EngineLoop.Keys(keys);
        EngineLoop.Frame();
        EngineLoop.Frame();
    }

    // Job 8: each kind of clone event the host sends is rebuilt on the client, with its effect on the client's player.
    [Theory]
    [InlineData("Spiders", 1, "spider_TrappedLuggage", S.Web)]
    [InlineData("Flytraps", 2, "flytrap_TrappedLuggage", S.Web)]
    [InlineData("Condors", 3, "condor_TrappedLuggage", null)]
    [InlineData("Ravens", 4, "voicethief_TrappedLuggage", null)]
    [InlineData("SpikeTraps", 5, "SpikeTrap_TrappedLuggage", S.Injury)]
    [InlineData("Jellyfish", 6, "jellyfish_TrappedLuggage", S.Poison)]
    [InlineData("Urchins", 7, "Urchin_TrappedLuggage", S.Injury)]
    [InlineData("FlashPlant", 8, "FlashPlant_TrappedLuggage", S.Drowsy)]
    [InlineData("Geysers", 9, "Geyser_TrappedLuggage", null)]
    [InlineData("ExplodingMushrooms", 10, "ExploshroomCloud_TrappedLuggage", S.Spores)]
    [InlineData("PoisonMushrooms", 11, "Poison shroomCloud_TrappedLuggage", S.Poison)]
    [InlineData("AntiGravSphere", 12, "antisphere_TrappedLuggage", null)]
    [InlineData("Eruptions", 13, "Eruption_TrappedLuggage", S.Hot)]
    [InlineData("GhostBall", 14, "Fog ghosts_TrappedLuggage", null)]
    [InlineData("Ravens", 15, "Raven particles_TrappedLuggage", null)]
    [InlineData("TrickLuggage", 16, "TrickLuggage_TrappedLuggage", S.Drowsy)]
    [InlineData("Tumbleweeds", 17, "tumbleweed_TrappedLuggage", null)]
    [InlineData("GhostBall", 18, "ghostball_TrappedLuggage", null)]
    [InlineData("ArrowTraps", 19, null, S.Injury)]
    [InlineData("Thorns", 20, null, S.Thorns)]
    public void ClientRebuildsEachCloneKindFromTheHostsEvent(string prefix, int kind, string? clone, S? status)
    {
        var lines = HostSends(Session.OnlyTrap(prefix)).Where(l => l.Contains($" b3 b{kind} ")).ToList();
        Assert.NotEmpty(lines);
        // The before check proves the clone did not exist until the lines arrived. When no clone
        // name is given, it checks the name "TrappedLuggage" instead. The client then runs 2 s.
        using var c = ClientGets(lines, 2f, () => Assert.Empty(Session.Named(clone ?? "TrappedLuggage")));
        if (clone != null) Assert.NotEmpty(Session.Named(clone));
        if (status != null) Assert.True(c.Status(status.Value) > 0f);
    }

    [Fact]
    public void CloneEventsAreTakenFromTheMasterOnly()
    {
        var lines = HostSends(Session.OnlyTrap("Urchins"));
        // Bob joins as actor 3 before any line arrives, and 0 seconds adds no run time.
        using var c = ClientGets(new List<string>(), 0f, () => PhotonStandIn.PeerEnters(3, "Bob"));
        // No frame runs between Receive and the assertions, so the clone has to be built while the
        // event is handled. Lines from actor 3 build nothing; the same lines from actor 1 build
        // the urchins.
        foreach (string l in lines) c.Receive(3, l);
        Assert.Empty(Session.Named("Urchin_TrappedLuggage"));
        foreach (string l in lines) c.Receive(1, l);
        Assert.NotEmpty(Session.Named("Urchin_TrappedLuggage"));
    }

    // Job 9: the host's eruption timing reaches the client and tunes the eruption the client's spawner makes
    // (here 3.5 m from the announced spot, after the client's own 30-frame search has given up).
    [Fact]
    public void EruptionTimingReachesClientsAndTunesTheirEruption()
    {
        string line;
        // WindupSpeed 2 and SkipAheadSeconds 3 are the values expected back at payload indices 6
        // and 7.
        using (var s = new Session(Cfg("Eruptions", "AllClients.Eruptions_WindupSpeed=2", "AllClients.Eruptions_SkipAheadSeconds=3")))
        {
            s.LoadScene("WilIsland");
            PhotonStandIn.Host();
            s.Open("Luggage_Trap", 1f);
            // Single also checks that exactly one " b1 " line was sent.
            line = s.SentEvents().Single(l => l.Contains(" b1 "));
        }
        object[] it = Items(line);
        Assert.Equal(new object[] { 2f, 3f }, it.Skip(6));
        using var c = new Session();
        c.LoadScene("WilIsland");
        PhotonStandIn.Join();
        c.Receive(1, line);
        EngineLoop.Run(1f);
        // The spawner is looked up by view id 902. It erupts 3.5 m along x from the announced
        // spot, inside the 4 m match radius, 1 s after the timing arrived, well before the 5 s
        // expiry.
        PhotonView.Find(902).GetComponent<EruptionSpawner>().RPCA_SpawnEruption(new Vector3((float)it[3] + 3.5f, (float)it[4], (float)it[5]));
        GameObject eruption = Session.Named("Eruption(Clone)").Single();
        // Speed 2 is the host's WindupSpeed. The active Lava child is what the not-applied test
        // below finds inactive.
        Assert.Equal(2f, eruption.GetComponent<ParticleSystem>().main.simulationSpeed);
        Assert.True(eruption.transform.Find("Lava").gameObject.activeSelf);
    }

    // Timing is matched to an eruption within 4 m of its spot and dropped 5 s after it arrived.
    [Theory]
    [InlineData(4.5f, 1f)]
    [InlineData(0f, 5.5f)]
    public void EruptionTimingIsNotAppliedFarAwayOrAfterExpiry(float offset, float wait)
    {
        using var c = new Session();
        c.LoadScene("WilIsland");
        PhotonStandIn.Join();
        // The payload is delivered straight from actor 1: the mod's name, 2, kind byte 1, spot (0,
        // 0, 100), speed 2 and skip 3, laid out as a sent " b1 " line parses.
        PhotonStandIn.Deliver(1, 199, new object[] { "telvedex.Trapped_Luggage", 2, (byte)1, 0f, 0f, 100f, 2f, 3f });
        EngineLoop.Run(wait);
        PhotonView.Find(902).GetComponent<EruptionSpawner>().RPCA_SpawnEruption(new Vector3(offset, 0f, 100f));
        GameObject eruption = Session.Named("Eruption(Clone)").Single();
        Assert.Equal(1f, eruption.GetComponent<ParticleSystem>().main.simulationSpeed);
        Assert.False(eruption.transform.Find("Lava").gameObject.activeSelf);
    }

    // Job 10: the trap's dynamite does not cook the item beside it on the host, nor on a client told its view id;
    // dynamite of the world still cooks.
    [Fact]
    public void TrapDynamiteDoesNotCookItemsOnHostOrClients()
    {
        // This is the same spot as in the cooking test below, where the item does get cooked, so
        // it is within the blast's reach.
        var at = new Vector3(0.5f, 0.3f, 1.5f);
        string line;
        using (var s = new Session(Session.OnlyTrap("Dynamite")).HostInAirport())
        {
            Item item = Spawn<Item>("0_Items/CactusBall", at);
            s.Open("Luggage", 1f);
            Assert.True(s.Status(S.Injury) > 0f);
            Assert.Equal(0, item.cookedAmount);
            // The " b4 " line tells clients the trap dynamite's view id, at payload index 3.
            line = s.SentEvents().Single(l => l.Contains(" b4 "));
        }
        using var c = ClientGets(new List<string> { line }, 0f);
        int id = (int)Items(line)[3];
        Item near = Spawn<Item>("0_Items/CactusBall", at);
        // A dynamite given the trap's id cooks nothing. One given id + 1 counts as a world
        // dynamite and cooks the item once.
        Spawn<Dynamite>("0_Items/Dynamite", at, id).RPC_Explode();
        Assert.Equal(0, near.cookedAmount);
        Spawn<Dynamite>("0_Items/Dynamite", at, id + 1).RPC_Explode();
        Assert.Equal(1, near.cookedAmount);
    }

    [Fact]
    public void TrapDynamiteCooksWhenConfiguredTo()
    {
        using var s = new Session(Cfg("Dynamite", "HostOnly.Dynamite_CookItemsOnExplode=true")).HostInAirport();
        Item item = Spawn<Item>("0_Items/CactusBall", new Vector3(0.5f, 0.3f, 1.5f));
        s.Open("Luggage", 1f);
        Assert.Equal(1, item.cookedAmount);
        // With cooking on, no " b4 " line is sent, so clients are told of no dynamite to spare.
        Assert.DoesNotContain(s.SentEvents(), l => l.Contains(" b4 "));
    }

    // Job 11: Ctrl+\ toggles the roster of who has the mod; Escape and leaving the room close it.
    [Fact]
    public void RosterWindowListsWhoHasTheModAndCloses()
    {
        using var s = new Session().HostInAirport();
        PhotonStandIn.PeerEnters(2, "Alice");
        // Alice announces the mod with a " b5 " payload as actor 2. Bob sends nothing, so the
        // roster lists him with no mod.
        PhotonStandIn.Deliver(2, 199, PhotonStandIn.ParseItems("\"telvedex.Trapped_Luggage\" 2 b5"));
        PhotonStandIn.PeerEnters(3, "Bob");
        Press(KeyCode.LeftControl, KeyCode.Backslash);
        Assert.True(ModRosterMenu.IsOpen);
        // Include finds the text component even if its object is inactive; Single checks there is
        // exactly one.
        string text = Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single().text;
        Assert.Equal("Trapped Luggage - players\nPlayer 1 (you): has the mod\nAlice: has the mod\nBob: no mod\nCtrl+\\ closes this window.", text);
        Press(KeyCode.Escape);
        Assert.False(ModRosterMenu.IsOpen);
        // Two presses in a row open and then close the window, which shows the hotkey toggles.
        Press(KeyCode.LeftControl, KeyCode.Backslash);
        Press(KeyCode.LeftControl, KeyCode.Backslash);
        Assert.False(ModRosterMenu.IsOpen);
        // Opened again here, the window must close when the room is left.
        Press(KeyCode.LeftControl, KeyCode.Backslash);
        PhotonStandIn.Leave();
        Assert.False(ModRosterMenu.IsOpen);
    }

    [Theory]
    [InlineData("Backslash", "LeftControl", true, new[] { KeyCode.Backslash }, false)]
    [InlineData("Backslash", "LeftControl", true, new[] { KeyCode.RightControl, KeyCode.Backslash }, true)]
    [InlineData("Backslash", "RightAlt", true, new[] { KeyCode.LeftAlt, KeyCode.Backslash }, true)]
    [InlineData("Backslash", "LeftShift", true, new[] { KeyCode.RightShift, KeyCode.Backslash }, true)]
    [InlineData("F5", "None", true, new[] { KeyCode.F5 }, true)]
    [InlineData("Backslash", "LeftControl", false, new[] { KeyCode.Backslash }, true)]
    [InlineData("None", "LeftControl", true, new[] { KeyCode.LeftControl, KeyCode.Backslash }, false)]
    public void RosterHotkeyModifierRules(string key, string modifier, bool useModifier, KeyCode[] press, bool opens)
    {
        // No scene is loaded and no room is joined here, so the rows that open show the hotkey
        // works without either.
        using var s = new Session(new Dictionary<string, string> { ["General.RosterMenuKey"] = key, ["General.RosterMenuModifier"] = modifier, ["General.RosterMenuUseModifier"] = useModifier.ToString() });
        Press(press);
        Assert.Equal(opens, ModRosterMenu.IsOpen);
    }

    // Job 12: a local flytrap clone bites only this client's own player, even one already hurt, drags and chews it, and lets go when the web wears off.
    [Fact]
    public void LocalFlytrapBitesOnlyTheLocalPlayerThenLetsGo()
    {
        var lines = HostSends(Cfg("Flytraps", "AllClients.Flytraps_CountMax=1"));
        // Until the events arrive, the client's player stands 20 m off and the host's character
        // stands at the origin, where the trap appears. The null target below shows the trap does
        // not take the host.
        using var c = ClientGets(lines, 0.5f, () => { Me.transform.position = new Vector3(0f, 0f, -20f); Char("Host").transform.position = Vector3.zero; });
        VenusFlyTrap trap = One<VenusFlyTrap>();
        Assert.Null(trap._targetPlayer);
        // An injury of 0.2 beforehand checks that an already hurt player is still bitten.
        Me.refs.afflictions.AdjustStatus(S.Injury, 0.2f);
        Me.transform.position = Vector3.zero;
        EngineLoop.Run(0.5f);
        Assert.Same(Me, trap._targetPlayer);
        // The injury right after the catch must grow during the next 4.5 s of chewing, by the end
        // of which the trap has stopped munching.
        float bite = c.Status(S.Injury);
        EngineLoop.Run(4.5f);
        Assert.False(trap._isMunching);
        Assert.True(c.Status(S.Injury) > bite);
        Assert.Equal(trap.extraDrag, Me.refs.movement.extraDrag);
    }

    [Fact]
    public void LocalSpiderHoldsAndHurtsTheLocalPlayerThenLetsGo()
    {
        // After 2.2 s on the client the spider is attacking; 4.5 s later it is rising again and
        // has left injury behind.
        using var c = ClientGets(HostSends(Session.OnlyTrap("Spiders")), 2.2f);
        Spider spider = One<Spider>();
        Assert.Equal(Spider.SpiderState.Attacking, spider.spiderState);
        EngineLoop.Run(4.5f);
        Assert.Equal(Spider.SpiderState.Rising, spider.spiderState);
        Assert.True(c.Status(S.Injury) > 0f);
    }

    [Fact]
    public void LocalCondorSwoopsAtTheLocalPlayerThenGivesUp()
    {
        using var c = ClientGets(HostSends(Session.OnlyTrap("Condors")));
        Condor condor = One<Condor>();
        Assert.Equal(Condor.CondorState.SwoopingDown, condor._state);
        Assert.Same(Me, condor._targetChar);
        // After 3 s the condor is back on its loop and the player was not carried off.
        EngineLoop.Run(3f);
        Assert.Equal(Condor.CondorState.ReturningToLoop, condor._state);
        Assert.False(Me.data.isCarried);
    }

    [Fact]
    public void LocalSpikeTrapFiresAgainWhenThePlayerStepsBackOn()
    {
        using var c = ClientGets(HostSends(Cfg("SpikeTraps", "AllClients.SpikeTraps_CountMax=1")), 2f);
        // One trap (CountMax 1) deals 0.2 injury. Stepping 10 m off for one frame and back must
        // bring it to 0.4, compared to 3 decimals.
        Assert.Equal(0.2f, c.Status(S.Injury), 3);
        Me.transform.position = new Vector3(0f, 0f, -10f);
        EngineLoop.Frame();
        Me.transform.position = Vector3.zero;
        EngineLoop.Run(0.1f);
        Assert.Equal(0.4f, c.Status(S.Injury), 3);
    }

    [Fact]
    public void LocalTumbleweedKeepsRollingTowardThePlayer()
    {
        using var c = ClientGets(HostSends(Cfg("Tumbleweeds", "AllClients.Tumbleweeds_CountMax=1")), 0.1f);
        TumbleWeed weed = One<TumbleWeed>();
        // Shove is the speed 0.1 s after the clone appears. A second later the speed must be more
        // than 5 above it, and its horizontal part must point toward the player (positive x-z dot
        // product).
        float shove = weed.rig.velocity.magnitude;
        EngineLoop.Run(1f);
        Vector3 v = weed.rig.velocity, to = Me.Center - weed.transform.position;
        Assert.True(v.magnitude > shove + 5f);
        Assert.True(v.x * to.x + v.z * to.z > 0f);
    }

    [Fact]
    public void OurRavensFlyAwayForTheConfiguredTime()
    {
        // With FlyAwayLifetime 4, every raven is leaving 3.5 s after the bag opens, and none
        // remain 1.5 s later, 5 s in.
        using var s = new Session(Cfg("Ravens", "AllClients.Ravens_FlyAwayLifetime=4")).HostInAirport();
        s.Open("Luggage", 3.5f);
        var ravens = Object.FindObjectsByType<VoiceThief>(FindObjectsSortMode.None);
        Assert.NotEmpty(ravens);
        Assert.All(ravens, r => Assert.True(r._isLeaving));
        EngineLoop.Run(1.5f);
        Assert.Empty(Object.FindObjectsByType<VoiceThief>(FindObjectsSortMode.None));
    }

    // Our mobs chase the opener even with another player nearer, and never fall asleep; a mob of the world does.
    [Fact]
    public void OurMobsChaseTheOpenerAndNeverSleep()
    {
        using var s = new Session(Cfg("Scorpions", "HostOnly.Scorpions_CountMax=1")).HostInAirport();
        PhotonStandIn.PeerEnters(2, "Alice");
        s.Open("Luggage", 0.2f);
        // The world scorpion is spawned on top of ours, so both see the same players.
        Scorpion ours = One<Scorpion>(), wild = Spawn<Scorpion>("0_Items/Scorpion", ours.transform.position);
        // The opener stands 40 m away and Alice stands on the scorpions. Ours still targets the
        // opener, while the world one takes Alice.
        Me.transform.position = new Vector3(0f, 0f, 40f);
        Char("Alice").transform.position = ours.transform.position;
        EngineLoop.Run(1.5f);
        Assert.Same(Me, ours.targetChar);
        Assert.Same(Char("Alice"), wild.targetChar);
        // Both players are 300 m away: ours keeps chasing without sleeping, while the world one
        // falls asleep.
        Me.transform.position = new Vector3(0f, 0f, 300f);
        Char("Alice").transform.position = new Vector3(0f, 0f, -300f);
        EngineLoop.Run(1f);
        Assert.False(ours.sleeping);
        Assert.Equal(Mob.MobState.Chase, ours.mobState);
        Assert.True(wild.sleeping);
    }

    // Job 13: our tornado lasts the configured lifetime, past the 5-10 s the prefab gives itself.
    [Fact]
    public void OurTornadoLastsTheConfiguredLifetime()
    {
        // With Lifetime 14, the tornado is alive 13 s after the bag opens and gone by 14.5 s.
        using var s = new Session(Cfg("Tornado", "HostOnly.Tornado_Lifetime=14")).HostInAirport();
        s.Open("Luggage", 13f);
        Assert.NotNull(Object.FindFirstObjectByType<Tornado>());
        EngineLoop.Run(1.5f);
        Assert.Null(Object.FindFirstObjectByType<Tornado>());
    }

    // Without tornado points (Airport) PickTarget is skipped; with the island's points the tornado heads for one.
    [Theory]
    [InlineData("Airport", "Luggage", false)]
    [InlineData("WilIsland", "Luggage_Trap", true)]
    public void TornadoPicksATargetOnlyWithTargetPoints(string scene, string bag, bool target)
    {
        using var s = new Session(Session.OnlyTrap("Tornado"));
        s.LoadScene(scene);
        PhotonStandIn.Host();
        s.Open(bag, 0.5f);
        // A target is expected only in WilIsland with Luggage_Trap. In both rows, no exception may
        // appear in the log.
        Assert.Equal(target, Object.FindFirstObjectByType<Tornado>().target != null);
        Assert.DoesNotContain("Exception", s.Log);
    }

    [Fact]
    public void OurZombiesSkipTheWakeUpButZombiesOfTheWorldDoNot()
    {
        using var s = new Session(Cfg("MushroomZombies", "HostOnly.MushroomZombies_CountMax=1")).HostInAirport();
        s.Open("Luggage", 0.2f);
        // The world zombie comes from the "MushroomZombie" resource at the origin. After 1 s, ours
        // chases while it is still waking up.
        MushroomZombie ours = One<MushroomZombie>(), wild = Spawn<MushroomZombie>("MushroomZombie", Vector3.zero);
        EngineLoop.Run(1f);
        Assert.Equal(MushroomZombie.State.Chasing, ours.state);
        Assert.Equal(MushroomZombie.State.WakingUp, wild.state);
    }

    // TryInstantiate: a remembered path that throws is forgotten (tried once for two zombies), then the candidates,
    // then (no DefaultPool, so no pool key) a local clone without a view.
    [Fact]
    public void ARememberedSpawnPathThatThrowsIsForgotten()
    {
        using var s = new Session(Cfg("MushroomZombies", "HostOnly.MushroomZombies_CountMin=2", "HostOnly.MushroomZombies_CountMax=2", "General.TrapRespawnStatue=true")).HostInAirport();
        var pool = new Pool();
        PhotonNetwork.PrefabPool = pool;
        // The first open runs with the pool working, so a prefab path for the zombie is
        // remembered.
        s.Open("Luggage", 0.2f);
        pool.Throw = true;
        // From marks the log length here, so only lines from the second open are counted.
        int from = s.Log.Length;
        s.Open("Luggage_ScoutStatue", 0.2f);
        // One failure line for two zombies: once the remembered path throws, it is not tried
        // again.
        Assert.Equal(1, Count(s.Log.Substring(from), "Cached prefab 'MushroomZombie' failed"));
        var clones = Session.Named("zombie_TrappedLuggage");
        Assert.Equal(2, clones.Count);
        // None of the clones has a PhotonView, so they are local clones.
        Assert.All(clones, z => Assert.Null(z.GetComponent<PhotonView>()));
    }

    // A pool key that worked is remembered: the second sphere skips the candidate names.
    [Fact]
    public void APoolKeyThatWorkedIsRemembered()
    {
        using var s = new Session(Cfg("AntiGravSphere", "HostOnly.AntiGravSphere_CountMin=2")).HostInAirport();
        s.Open("Luggage", 0.2f);
        // Both spheres are instantiated under the key "TL_Net_antisphere", but the candidate
        // "AntigravSphere" fails only once, so the second sphere skips the candidates.
        Assert.Equal(2, Count(s.Log, "instantiate \"TL_Net_antisphere\""));
        Assert.Equal(1, Count(s.Log, "failed to load \"AntigravSphere\""));
    }
}
