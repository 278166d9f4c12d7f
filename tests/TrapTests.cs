/*
 * Each trap kind is run on its own and checked against what it should leave in the world. The test
 * builds a config with only that trap enabled, applies an optional single "Key=Value" override,
 * and starts a hosted session in the airport. It opens the luggage for the given number of
 * seconds, then runs the trap's entry from the Checks table. The checks share helpers (Live,
 * Clones, Near, Aggro, Cloud) that assert non-empty results, because xUnit's Assert.All passes on
 * an empty collection and a trap that spawned nothing would otherwise pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peak.Island;
using UnityEngine;
using Xunit;
using ST = CharacterAfflictions.STATUSTYPE;

namespace TrappedLuggage.Tests;

public class TrapTests
{
    // Job 3: one trap alone, every bag rolls; the opened bag gets that trap's own result.
    [Theory]
    [InlineData("Dynamite", 0.5f, "HostOnly.Dynamite_FuseSeconds=5")]
    [InlineData("Scorpions", 0.5f, null)]
    [InlineData("Beetles", 0.5f, null)]
    [InlineData("Frogs", 0.5f, null)]
    [InlineData("Scoutmaster", 0.5f, null)]
    [InlineData("Condors", 0.5f, null)]
    [InlineData("BeeSwarm", 0.5f, null)]
    [InlineData("Tornado", 0.5f, "HostOnly.Tornado_Lifetime=3")]
    [InlineData("MushroomZombies", 0.5f, null)]
    [InlineData("GhostBall", 1.5f, null)]
    [InlineData("Spiders", 2.5f, null)]
    [InlineData("Flytraps", 0.5f, null)]
    [InlineData("SpikeTraps", 0.5f, null)]
    [InlineData("Thorns", 0.5f, null)]
    [InlineData("ArrowTraps", 0.5f, null)]
    [InlineData("Mandrakes", 0.5f, null)]
    [InlineData("AntiGravSphere", 0.5f, null)]
    [InlineData("Ravens", 0.5f, null)]
    [InlineData("Jellyfish", 0.5f, null)]
    [InlineData("Tumbleweeds", 0.5f, null)]
    [InlineData("ExplodingMushrooms", 0.5f, null)]
    [InlineData("PoisonMushrooms", 0.5f, null)]
    [InlineData("TrickLuggage", 0.5f, null)]
    [InlineData("TickTrap", 0.5f, null)]
    [InlineData("Urchins", 0.5f, null)]
    [InlineData("FlashPlant", 0.5f, null)]
    [InlineData("Geysers", 0.5f, "AllClients.Geysers_KnockbackMultiplier=2")]
    [InlineData("Eruptions", 0.5f, null)]
    public void EachTrapDoesWhatItsSpawnMethodSetsOut(string trap, float seconds, string? setting)
    {
        var cfg = Session.OnlyTrap(trap);
        // The override is split at '=', so "HostOnly.Dynamite_FuseSeconds=5" sets the key
        // "HostOnly.Dynamite_FuseSeconds" to the value "5".
        if (setting != null) cfg[setting.Split('=')[0]] = setting.Split('=')[1];
        // The using declaration disposes the session when the method returns, after the check has
        // run.
        using var s = new Session(cfg).HostInAirport();
        // Most traps wait 0.5 seconds, but GhostBall waits 1.5 and Spiders 2.5 before their checks
        // run.
        s.Open("Luggage", seconds);
        // The dictionary indexer throws KeyNotFoundException for a trap name with no entry, so
        // every InlineData name needs a matching key.
        Checks[trap](s);
    }

    /// <summary>
    /// Both are expression-bodied, so Feet reads the character's position at the moment a check
    /// runs, not when the session started.
    /// </summary>
    static Character Me => Session.Me;
    static Vector3 Feet => Me.transform.position;

    /// <summary>
    /// Keys must match the InlineData trap strings exactly; each action asserts on the state left
    /// after the wait in Open.
    /// </summary>
    static readonly Dictionary<string, Action<Session>> Checks = new()
    {
        ["Dynamite"] = s => Assert.All(Live<Dynamite>(), d => {
            Assert.True(d.lit);
            // The starting fuse must equal the 5 from this case's setting, while the current fuse
            // only needs to lie between 4 and 5 inclusive.
            Assert.Equal(5f, d.startingFuseTime);
            Assert.InRange(d.fuseTime, 4f, 5f);
            Assert.False(d.GetComponent<Item>().rig.isKinematic);
        }),
        ["Scorpions"] = s => Aggro(Live<Scorpion>()),
        ["Beetles"] = s => Aggro(Live<Beetle>()),
        ["Frogs"] = s => Aggro(Live<FrogTongue>().Select(f => f.GetComponent<Mob>())),
        ["Scoutmaster"] = s => {
            // The chase deadline must lie 55 to 60 seconds after the current Time.time.
            Assert.All(Live<Scoutmaster>(), m => { Assert.Same(Me, m.currentTarget); Assert.InRange(m.chaseUntil - Time.time, 55f, 60f); });
            Assert.Contains("WarpPlayerRPC", s.Log);
        },
        ["Condors"] = s => Assert.All(Live<Condor>(), c => {
            Assert.Same(Me, c._targetChar);
            Assert.Equal("TL_CondorNest", c.nest.name);
            Assert.InRange(c.nest.transform.position.y, 99f, 101f);
            Assert.Contains(c._state, new[] { Condor.CondorState.SwoopingDown, Condor.CondorState.BringingToNest });
        }),
        ["BeeSwarm"] = s => Assert.All(Live<BeeSwarm>(), b => {
            // The anger deadline must lie 19 to 20 seconds ahead of Time.time.
            Assert.InRange(b.angryUntil - Time.time, 19f, 20f);
            Assert.Equal(GameStandIn.LuggagePosition, b.lastSawBeehivePosition);
        }),
        ["Tornado"] = s => Assert.All(Live<Tornado>(), t => Assert.InRange(t.lifeTime, 2f, 3f)),
        ["MushroomZombies"] = s => Assert.All(Live<MushroomZombie>(), z => {
            Assert.Same(Me, z.currentTarget);
            Assert.Equal(0f, z.initialWakeUpTime);
            Assert.InRange(z.lifetime, 55f, 60f);
            Assert.InRange(z.chaseUntil - Time.time, 55f, 60f);
        }),
        ["GhostBall"] = s => {
            Assert.All(Live<GhostBall>(), b => { Assert.Same(Me, b.target); Assert.Equal(45f, b.lifetime); });
            Assert.NotEmpty(Session.Named("Fog ghosts_TrappedLuggage"));
        },
        ["Spiders"] = s => {
            Assert.All(Live<Spider>(), sp => { Assert.Equal(Spider.SpiderState.Attacking, sp.spiderState); Assert.Same(Me, sp.targetPlayer); });
            Assert.True(s.Status(ST.Web) > 0f);
        },
        ["Flytraps"] = s => {
            Assert.Contains(Live<VenusFlyTrap>(), v => Near(v, Feet) && v._isMunching && v._targetPlayer == Me);
            Assert.True(s.Status(ST.Web) > 0f);
        },
        ["SpikeTraps"] = s => {
            Assert.Contains(Live<Peak.SpikeTrap>(), t => Near(t, Feet) && t.enabled);
            Assert.True(s.Status(ST.Injury) >= 0.2f);
        },
        ["Thorns"] = s => {
            Assert.Equal(4, Me.refs.afflictions.thornCount);
            // The third argument rounds both values to 4 decimal places, so float noise below that
            // still passes.
            Assert.Equal(0.2f, s.Status(ST.Thorns), 4);
            // This call is made only for its non-empty assertion; the returned array is discarded.
            Live<CactusBall>();
        },
        ["ArrowTraps"] = s => {
            var arrows = Me.refs.afflictions.arrows;
            Assert.InRange(arrows.Count, 1, 2);
            // Each lodged arrow's point must sit 0.2 to 0.45 units from the character's center.
            Assert.All(arrows, a => Assert.InRange(Vector3.Distance(a.point, Me.Center), 0.2f, 0.45f));
        },
        ["Mandrakes"] = s => {
            Assert.All(Live<Mandrake>(), m => { Assert.True(m.screaming); Assert.InRange(m.transform.position.y, 0.3f, 0.7f); });
            Assert.True(s.Status(ST.Drowsy) > 0f);
        },
        ["AntiGravSphere"] = s => Assert.Contains(Live<AntiSphere>(), a => Near(a, Me.Center)),
        ["Ravens"] = s => {
            var ravens = Live<VoiceThief>();
            Assert.InRange(ravens.Length, 2, 4);
            Assert.All(ravens, r => Assert.True(r._isLeaving));
            Assert.NotEmpty(Session.Named("Raven particles_TrappedLuggage"));
        },
        ["Jellyfish"] = s => {
            Assert.Contains(Live<SlipperyJellyfish>(), j => Near(j, Feet));
            Assert.True(s.Status(ST.Poison) > 0f);
        },
        ["Tumbleweeds"] = s => Assert.All(Live<TumbleWeed>(), w => {
            Assert.True(w.testFullPower);
            Assert.True(w.powerMultiplier >= 1f);
            Assert.True(w.rig.velocity.y > 0.5f);
        }),
        ["ExplodingMushrooms"] = s => Cloud(s, "ExploshroomCloud_TrappedLuggage", ST.Spores),
        ["PoisonMushrooms"] = s => Cloud(s, "Poison shroomCloud_TrappedLuggage", ST.Poison),
        ["TrickLuggage"] = s => {
            Luggage bag = s.Bag();
            // Assert.Single fails on zero or on several matches and returns the one object found.
            GameObject clone = Assert.Single(Session.Named("TrickLuggage_TrappedLuggage"));
            Assert.Same(bag.transform, clone.transform.parent);
            // Passing true also searches inactive children, so the clone must hold no Luggage
            // anywhere beneath it.
            Assert.Null(clone.GetComponentInChildren<Luggage>(true));
            Assert.False(bag.GetComponent<Animator>().enabled);
            var trick = clone.GetComponentInChildren<Peak.TrickLuggage>();
            Assert.True(trick.enabled && trick.statusField.enabled);
            Assert.True(s.Status(ST.Drowsy) > 0f);
        },
        ["TickTrap"] = s => Assert.Contains(Bugfix.AllAttachedBugs, b => b.Value == Me && b.Key.transform.parent == Me.transform),
        ["Urchins"] = s => {
            // At least one active urchin clone must sit within 0.1 of the feet, have triggered,
            // and have its DisableBasedOnRunSettings turned off.
            Assert.Contains(Clones("Urchin_TrappedLuggage"), g => Near(g.transform, Feet) && g.GetComponent<TriggerEvent>().hasTriggered && !g.GetComponent<DisableBasedOnRunSettings>().enabled);
            Assert.True(s.Status(ST.Injury) >= 0.1f);
        },
        ["FlashPlant"] = s => {
            Assert.Contains(Clones("FlashPlant_TrappedLuggage"), g => Near(g.transform, Feet));
            Assert.True(s.Status(ST.Drowsy) >= 0.2f);
        },
        ["Geysers"] = s => Assert.Contains(Clones("Geyser_TrappedLuggage"), g =>
            Near(g.transform, Feet) && g.GetComponent<TriggerEvent>().hasTriggered && g.GetComponent<AOE>().knockback == 16f),
        ["Eruptions"] = s => {
            GameObject e = Assert.Single(Session.Named("Eruption_TrappedLuggage"));
            Assert.True(Near(e.transform, GameStandIn.LuggagePosition));
            Assert.True(e.transform.Find("Lava").gameObject.activeSelf);
            // A start delay of 0 means the particle system has no wait before emitting.
            Assert.Equal(0f, e.GetComponent<ParticleSystem>().main.startDelay.constant);
            Assert.True(s.Status(ST.Hot) > 0f);
        },
    };

    static T[] Live<T>() where T : Component
    {
        // Only components whose GameObject belongs to a valid scene are kept; the NotEmpty
        // assertion turns "nothing spawned" into a failure.
        T[] all = UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).Where(c => c.gameObject.scene.IsValid()).ToArray();
        Assert.NotEmpty(all);
        return all;
    }

    static List<GameObject> Clones(string name)
    {
        // Inactive objects with the name are dropped, so only clones live in the hierarchy count.
        var all = Session.Named(name).Where(g => g.activeInHierarchy).ToList();
        Assert.NotEmpty(all);
        return all;
    }

    /// <summary>
    /// The comparison is strict, so a distance of exactly 0.1 counts as not near.
    /// </summary>
    static bool Near(Component c, Vector3 p) => Vector3.Distance(c.transform.position, p) < 0.1f;

    /// <summary>
    /// Each mob must be forced onto the local character, be in Chase, and have an aggro distance of
    /// 40.
    /// </summary>
    static void Aggro(IEnumerable<Mob> mobs) => Assert.All(mobs, m => {
        Assert.Same(Me, m.forcedCharacterTarget);
        Assert.Equal(Mob.MobState.Chase, m.mobState);
        Assert.Equal(40f, m.aggroDistance);
    });

    static void Cloud(Session s, string name, ST status)
    {
        Assert.All(Clones(name), g => {
            // The target point is 0.4 above the luggage. With luggage at y 0, a cloud at y 0.7 is
            // 0.3 away and passes, while one at y 0.8 is exactly 0.4 away and fails the strict
            // less-than.
            Assert.True(Vector3.Distance(g.transform.position, GameStandIn.LuggagePosition + Vector3.up * 0.4f) < 0.4f);
            Assert.True(g.GetComponent<StatusField>().enabled);
        });
        // The status must have risen above zero by the time the check runs.
        Assert.True(s.Status(status) > 0f);
    }
}
