/*
 * Binds the plugin's BepInEx settings and, on the master client only, decides which traps fire
 * when a piece of luggage opens. HandleLuggageOpened filters out non-host calls and statue or
 * coffin bags, then RunTraps builds one TrapRoll per trap type and keeps those that pass the
 * master switches, the per-trap enable and a positive weight. It rolls TrapChancePercent once for
 * the bag and once more for each extra trap, then draws distinct types by weight without
 * replacement. Each chosen spawn goes through FireTrap, so a throwing trap does not stop the
 * others. TryResolveDynamite caches its lookup result, found or not, in instance fields.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TrappedLuggage
{
    public partial class TrappedLuggagePlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks, IMatchmakingCallbacks
    {
        /// <summary>
        /// Binds every setting into instance fields that the roll code later reads through S. The
        /// roster and logging entries are bound directly, while the master switches and global roll
        /// settings go through Track, and per-trap settings go through BindTrap and BindOpt. Two
        /// obsolete HostOnly keys are handled here: each is bound, then removed, before its General
        /// replacement is bound.
        /// </summary>
        private void SetupConfig()
        {
            enableDebugLogging = Config.Bind("General", "EnableDebugLogging", false, "If true, write trap rolls, scrapes, and spawn details to the BepInEx log. Off by default. Turn on only when testing or sending logs. Warnings still print either way. This setting is local and is not taken from the host.");
            rosterMenuKey = Config.Bind("General", "RosterMenuKey", KeyCode.Backslash, "Key that opens the player roster (who has this mod). Used with RosterMenuModifier when RosterMenuUseModifier is on.");
            rosterMenuModifier = Config.Bind("General", "RosterMenuModifier", KeyCode.LeftControl, "Optional modifier for the roster menu. Default LeftControl (Ctrl+\\). LeftControl also accepts RightControl. Set to None or turn off RosterMenuUseModifier to use the key alone.");
            rosterMenuUseModifier = Config.Bind("General", "RosterMenuUseModifier", true, "If true, hold RosterMenuModifier plus RosterMenuKey to open the roster. If false, RosterMenuKey alone toggles it.");
            // Checked in IsTrapEligible for every trap bound with allClients: false.
            enableHostOnlyTraps = Track(Config.Bind("HostOnly", "EnableHostOnlyTraps", true, "Master switch for Photon loot/mobs (scorpions, dynamite, Scoutmaster, ticks, …). The whole lobby sees them even if only the host has this mod. Clients with the mod still use the host's chances."));
            // Checked in IsTrapEligible for every trap bound with allClients: true.
            enableAllClientsTraps = Track(Config.Bind("AllClients", "EnableAllClientsTraps", true, "Master switch for WilIsland/scene clones (spiders, flytraps, condors, ravens, geysers, …). The host still rolls them. Anyone who should see the trap needs this mod. Turn this OFF to never roll any AllClients traps."));

            // Binding the obsolete key loads any value saved under it, so that value can seed the
            // new entry below. If it was never saved, the value is its default, false.
            var coffinCfg = Config.Bind("HostOnly", "TrapRespawnCoffin", false, "Obsolete. Use General.TrapRespawnStatue.");
            var migrateStatue = coffinCfg.Value;
            // Removing the definition drops the obsolete entry, so only the General key stays
            // bound.
            Config.Remove(coffinCfg.Definition);
            // migrateStatue is only the default, so the old coffin value carries over only while
            // General.TrapRespawnStatue has no saved value of its own. IsBlockedLuggage reads this
            // entry.
            trapRespawnStatue = Track(Config.Bind("General", "TrapRespawnStatue", migrateStatue, "If false, opening a scout statue / respawn coffin never rolls traps. Those bags are for mystic items and player respawns."));

            // Unlike the coffin key, the old value is read by nothing before removal, so the new
            // key starts from its own default of 1.
            var oldMaxTraps = Config.Bind("HostOnly", "MaxTrapsPerLuggage", 1, "Obsolete. Use General.MaxTrapsPerLuggage.");
            Config.Remove(oldMaxTraps.Definition);
            // RunTraps treats any negative value as "up to every eligible type" and 0 as an early
            // exit before any roll.
            maxTrapsPerLuggage = Track(Config.Bind("General", "MaxTrapsPerLuggage", 1, "-1 = keep rolling extra traps (same TrapChancePercent) until a miss or every type is used. 0 = no traps. 1+ = at most that many different types per bag, never the same type twice. The first trap still has to pass TrapChancePercent."));
            // RollPercent clamps this to 0..100, so 150 behaves as 100 and -5 behaves as 0.
            trapChancePercent = Track(Config.Bind("General", "TrapChancePercent", 10, "Percentage chance (0-100) that opened luggage has any trap at all. If it hits and MaxTrapsPerLuggage allows more than one, this same chance is rolled again for each extra trap. Each trap type's ChancePercent is only a weight for which type is picked."));

            // Every trap type in this method is bound with the same 10 as its second argument. The
            // allClients flag decides which master switch can turn the trap off in IsTrapEligible.
            antiSphere = BindTrap("AntiGravSphere", 10, allClients: false, defaultEnable: true);
            // The CountMin/CountMax pairs are read at fire time through S inside the spawn lambdas
            // in RunTraps, not when they are bound here.
            antiSphereCountMin = BindOpt(antiSphere, "CountMin", 1, "Minimum anti-grav spheres.");
            antiSphereCountMax = BindOpt(antiSphere, "CountMax", 2, "Maximum anti-grav spheres.");

            beeSwarm = BindTrap("BeeSwarm", 10, allClients: false, defaultEnable: true);
            beeSwarmCountMin = BindOpt(beeSwarm, "CountMin", 1, "Minimum bee swarms.");
            beeSwarmCountMax = BindOpt(beeSwarm, "CountMax", 2, "Maximum bee swarms.");
            beeSwarmAngerTime = BindOpt(beeSwarm, "AngerDuration", 20f, "Seconds bees stay angry.");

            beetles = BindTrap("Beetles", 10, allClients: false, defaultEnable: true);
            beetleCountMin = BindOpt(beetles, "CountMin", 1, "Minimum beetles.");
            beetleCountMax = BindOpt(beetles, "CountMax", 2, "Maximum beetles.");
            beetleLifetime = BindOpt(beetles, "Lifetime", 30f, "Seconds before beetles despawn. 0 = stay until the biome unloads.");

            litDynamite = BindTrap("Dynamite", 10, allClients: false, defaultEnable: true);
            dynamiteCountMin = BindOpt(litDynamite, "CountMin", 1, "Minimum lit dynamite sticks to drop into the luggage.");
            dynamiteCountMax = BindOpt(litDynamite, "CountMax", 2, "Maximum lit dynamite sticks to drop into the luggage.");
            dynamiteFuseSeconds = BindOpt(litDynamite, "FuseSeconds", 0f, "Lit fuse length. 0 = explode instantly. Vanilla is about 5 seconds.");
            dynamiteCooksItems = BindOpt(litDynamite, "CookItemsOnExplode", false, "If false, only dynamite spawned by this trap will not cook nearby items. World / loot dynamite still cooks.");

            frogs = BindTrap("Frogs", 10, allClients: false, defaultEnable: true);
            frogCountMin = BindOpt(frogs, "CountMin", 1, "Minimum frogs.");
            frogCountMax = BindOpt(frogs, "CountMax", 2, "Maximum frogs.");
            frogLifetime = BindOpt(frogs, "Lifetime", 30f, "Seconds before frogs despawn. 0 = stay until the biome unloads.");

            ghostBall = BindTrap("GhostBall", 10, allClients: true, defaultEnable: true);
            ghostBallLifetime = BindOpt(ghostBall, "Lifetime", 45f, "Seconds the ghost can exist before it fades. Counts up from 0.");
            ghostBallDelay = BindOpt(ghostBall, "SpawnDelay", 1f, "Seconds to wait after opening luggage before the ghost appears.");
            ghostSpawnDistance = BindOpt(ghostBall, "SpawnDistanceAhead", 1f, "How far in front of the opener the ghost appears, then charges in.");
            ghostSpawnHeight = BindOpt(ghostBall, "SpawnHeightOffset", 1.5f, "Height above the opener when the ghost appears (already in the air, not rising out of the ground).");
            ghostFaceTime = BindOpt(ghostBall, "FaceTargetSeconds", 0.55f, "How long the ghost holds and faces the opener before charging.");
            ghostChargeSpeedMult = BindOpt(ghostBall, "ChargeSpeedMultiplier", 3.5f, "Vanilla chase speed multiplied while charging at the opener.");
            ghostBurstParticles = BindOpt(ghostBall, "AlsoBurstFogGhosts", true, "Burst Gloom fog-ghost particles out of the luggage immediately (not delayed with the ball). Gloom only.");

            mandrakes = BindTrap("Mandrakes", 10, allClients: false, defaultEnable: true);
            mandrakeCountMin = BindOpt(mandrakes, "CountMin", 1, "Minimum mandrakes.");
            mandrakeCountMax = BindOpt(mandrakes, "CountMax", 2, "Maximum mandrakes.");

            zombies = BindTrap("MushroomZombies", 10, allClients: false, defaultEnable: true);
            zombieCountMin = BindOpt(zombies, "CountMin", 1, "Minimum zombies.");
            zombieCountMax = BindOpt(zombies, "CountMax", 2, "Maximum zombies.");
            zombieLifetime = BindOpt(zombies, "Lifetime", 60f, "Seconds before zombies die.");
            zombieChaseTime = BindOpt(zombies, "ForcedChaseTime", 60f, "Seconds zombies are forced onto the opener.");

            ravens = BindTrap("Ravens", 10, allClients: true, defaultEnable: true);
            ravenCountMin = BindOpt(ravens, "CountMin", 2, "Minimum perched ravens to spawn and scare off.");
            ravenCountMax = BindOpt(ravens, "CountMax", 4, "Maximum perched ravens to spawn and scare off.");
            ravenBurstParticles = BindOpt(ravens, "AlsoBurstRavenParticles", true, "Also play the Raven Particles VFX from the luggage.");
            ravenFlyLifetime = BindOpt(ravens, "FlyAwayLifetime", 6f, "Seconds the perched ravens stay in the world after FlyAway starts. Vanilla is 2.5.");

            scorpions = BindTrap("Scorpions", 10, allClients: false, defaultEnable: true);
            // RunTraps passes the scorpion count pair and lifetime to SpawnMobPack in this order:
            // min, max, lifetime.
            scorpionCountMin = BindOpt(scorpions, "CountMin", 1, "Minimum scorpions.");
            scorpionCountMax = BindOpt(scorpions, "CountMax", 2, "Maximum scorpions.");
            scorpionLifetime = BindOpt(scorpions, "Lifetime", 30f, "Seconds before scorpions despawn. 0 = stay until the biome unloads.");

            scoutmaster = BindTrap("Scoutmaster", 10, allClients: false, defaultEnable: true);
            scoutmasterCountMin = BindOpt(scoutmaster, "CountMin", 1, "Minimum Scoutmasters.");
            scoutmasterCountMax = BindOpt(scoutmaster, "CountMax", 2, "Maximum Scoutmasters. Each is a new Scoutmaster.");
            scoutmasterChaseTime = BindOpt(scoutmaster, "ForcedChaseTime", 60f, "Seconds each Scoutmaster is forced to chase the opener.");

            condors = BindTrap("Condors", 10, allClients: true, defaultEnable: true);
            condorHeight = BindOpt(condors, "HeightAbovePlayer", 1f, "How far above the opener the condor appears before it swoops.");
            condorRadius = BindOpt(condors, "LoopRadius", 10f, "How wide the condor circles after a miss / after dropping you.");
            condorNestHeight = BindOpt(condors, "NestHeight", 100f, "Dummy nest height above the luggage if the cloned condor has no nest.");
            condorLifetime = BindOpt(condors, "Lifetime", 25f, "Seconds before the spawned condor is destroyed.");

            tickTrap = BindTrap("TickTrap", 10, allClients: false, defaultEnable: true);
            tickCountMin = BindOpt(tickTrap, "CountMin", 1, "Minimum ticks to attach. Vanilla only keeps one unless PEAK Ticks is installed.");
            tickCountMax = BindOpt(tickTrap, "CountMax", 2, "Maximum ticks to attach. Extra attaches fail quietly without PEAK Ticks.");

            tornado = BindTrap("Tornado", 10, allClients: false, defaultEnable: true);
            tornadoCountMin = BindOpt(tornado, "CountMin", 1, "Minimum tornadoes.");
            tornadoCountMax = BindOpt(tornado, "CountMax", 1, "Maximum tornadoes.");
            tornadoLifetime = BindOpt(tornado, "Lifetime", 5f, "Seconds the tornado lasts.");

            tumbleweeds = BindTrap("Tumbleweeds", 10, allClients: true, defaultEnable: true);
            tumbleweedCountMin = BindOpt(tumbleweeds, "CountMin", 1, "Minimum tumbleweeds.");
            tumbleweedCountMax = BindOpt(tumbleweeds, "CountMax", 2, "Maximum tumbleweeds.");

            arrowTraps = BindTrap("ArrowTraps", 10, allClients: true, defaultEnable: true);
            arrowCountMin = BindOpt(arrowTraps, "CountMin", 1, "Minimum arrows stuck into the opener.");
            arrowCountMax = BindOpt(arrowTraps, "CountMax", 2, "Maximum arrows stuck into the opener.");

            eruptions = BindTrap("Eruptions", 10, allClients: true, defaultEnable: true);
            eruptionWindupSpeed = BindOpt(eruptions, "WindupSpeed", 1f, "How fast the luggage eruption intro plays. 1 = vanilla Caldera rumble. Values below 1 are treated as 1 — lower breaks the spawn.");
            eruptionSkipAheadSeconds = BindOpt(eruptions, "SkipAheadSeconds", 1f, "Jump this many seconds into the eruption as soon as it spawns. Values below 1 are treated as 1 — lower can spawn nothing or the wrong trap.");

            explodingMushrooms = BindTrap("ExplodingMushrooms", 10, allClients: true, defaultEnable: true);
            explodingMushroomCountMin = BindOpt(explodingMushrooms, "CountMin", 1, "Minimum exploding mushrooms.");
            explodingMushroomCountMax = BindOpt(explodingMushrooms, "CountMax", 2, "Maximum exploding mushrooms.");

            flashPlant = BindTrap("FlashPlant", 10, allClients: true, defaultEnable: true);
            flashPlantCountMin = BindOpt(flashPlant, "CountMin", 1, "Minimum flash plants.");
            flashPlantCountMax = BindOpt(flashPlant, "CountMax", 2, "Maximum flash plants.");

            flytraps = BindTrap("Flytraps", 10, allClients: true, defaultEnable: true);
            flytrapCountMin = BindOpt(flytraps, "CountMin", 1, "Minimum flytraps.");
            flytrapCountMax = BindOpt(flytraps, "CountMax", 2, "Maximum flytraps.");

            geysers = BindTrap("Geysers", 10, allClients: true, defaultEnable: true);
            geyserCountMin = BindOpt(geysers, "CountMin", 1, "Minimum geysers.");
            geyserCountMax = BindOpt(geysers, "CountMax", 2, "Maximum geysers.");
            geyserKnockbackMult = BindOpt(geysers, "KnockbackMultiplier", 1f, "Horizontal launch power vs vanilla geyser. 2 = twice as strong.");
            geyserVerticalKnockbackMult = BindOpt(geysers, "VerticalKnockbackMultiplier", 1f, "Upward launch power vs vanilla geyser.");
            geyserParticleSpeedMult = BindOpt(geysers, "ParticleSpeedMultiplier", 1f, "How fast the geyser spray particles erupt.");
            geyserRangeMult = BindOpt(geysers, "RangeMultiplier", 1f, "AOE radius vs vanilla geyser.");

            jellyfish = BindTrap("Jellyfish", 10, allClients: true, defaultEnable: true);
            jellyfishCountMin = BindOpt(jellyfish, "CountMin", 1, "Minimum jellyfish.");
            jellyfishCountMax = BindOpt(jellyfish, "CountMax", 2, "Maximum jellyfish.");

            poisonMushrooms = BindTrap("PoisonMushrooms", 10, allClients: true, defaultEnable: true);
            poisonMushroomCountMin = BindOpt(poisonMushrooms, "CountMin", 1, "Minimum poison spore clouds.");
            poisonMushroomCountMax = BindOpt(poisonMushrooms, "CountMax", 2, "Maximum poison spore clouds.");

            spiders = BindTrap("Spiders", 10, allClients: true, defaultEnable: true);
            spiderHeight = BindOpt(spiders, "HeightAbovePlayer", 5f, "How far above the opener the spider spawns.");
            spiderDropDelay = BindOpt(spiders, "DropDelay", 0.15f, "Seconds to wait after spawn before forcing the drop attack.");
            spiderLifetime = BindOpt(spiders, "Lifetime", 8f, "Seconds before the spider is destroyed (stops mid-air hangers).");

            spikeTraps = BindTrap("SpikeTraps", 10, allClients: true, defaultEnable: true);
            spikeTrapCountMin = BindOpt(spikeTraps, "CountMin", 1, "Minimum spike traps.");
            spikeTrapCountMax = BindOpt(spikeTraps, "CountMax", 2, "Maximum spike traps.");

            thorns = BindTrap("Thorns", 10, allClients: true, defaultEnable: true);
            // This is an int count of thorns applied to the opener, separate from the cactus-ball
            // count pair below.
            thornCount = BindOpt(thorns, "ThornStatusCount", 4, "How many thorns to apply directly to the opener.");
            thornsSpawnCactusBalls = BindOpt(thorns, "AlsoSpawnCactusBalls", true, "Also spawn sticky cactus balls near the luggage.");
            cactusBallCountMin = BindOpt(thorns, "CactusBallCountMin", 1, "Minimum cactus balls.");
            cactusBallCountMax = BindOpt(thorns, "CactusBallCountMax", 2, "Maximum cactus balls.");

            // TrickLuggage binds no options. Its spawn lambda in RunTraps is the one that receives
            // the luggage object itself, not only its position.
            trickLuggage = BindTrap("TrickLuggage", 10, allClients: true, defaultEnable: true);

            urchins = BindTrap("Urchins", 10, allClients: true, defaultEnable: true);
            urchinCountMin = BindOpt(urchins, "CountMin", 1, "Minimum urchins.");
            urchinCountMax = BindOpt(urchins, "CountMax", 2, "Maximum urchins.");
        }

        /// <summary>
        /// Searches in three steps: by item name, then by FallbackDynamiteID, then by scanning
        /// loaded Dynamite components. It stores the ID and cleaned prefab name in fields. A failed
        /// search is cached too, so after one miss every later call returns false without searching
        /// again.
        /// </summary>
        private bool TryResolveDynamite(out ushort id, out string prefabName)
        {
            if (_dynamiteResolved)
            {
                id = _resolvedDynamiteId;
                prefabName = _resolvedDynamitePrefabName;
                // The cached path still reports failure when the stored ID is 0 or the name is
                // empty, which is exactly the state the failure branch below leaves.
                return id != 0 && !string.IsNullOrEmpty(prefabName);
            }

            Item item = null;
            // A name lookup that yields a non-null item short-circuits. Otherwise the ID lookup
            // runs, and if it also fails, item is reset to null so the scan below takes over.
            if ((!ItemDatabase.TryGetItem("Dynamite", out item) || item == null) &&
                (!ItemDatabase.TryGetItem(FallbackDynamiteID, out item) || item == null))
                item = null;

            if (item == null)
            {
                // FindObjectsOfTypeAll also returns inactive objects and loaded assets, so a
                // prefab can be found even when no dynamite is in the scene. The first non-null
                // entry with an Item component wins.
                var all = Resources.FindObjectsOfTypeAll<Dynamite>();
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i] == null)
                        continue;
                    var dynamiteItem = all[i].GetComponent<Item>();
                    if (dynamiteItem != null)
                    {
                        item = dynamiteItem;
                        break;
                    }
                }
            }

            // Marks the search as done with ID 0 and a null name, so the cached check above
            // returns false from now on.
            if (item == null)
            {
                _dynamiteResolved = true;
                _resolvedDynamiteId = 0;
                _resolvedDynamitePrefabName = null;
                id = 0;
                prefabName = null;
                return false;
            }

            _resolvedDynamiteId = item.itemID;
            // Strips the "(Clone)" suffix so that a scene instance yields the same name as its
            // prefab, for example "X(Clone)" becomes "X".
            _resolvedDynamitePrefabName = item.gameObject.name.Replace("(Clone)", "").Trim();
            // The flag is set only after both cached values are written.
            _dynamiteResolved = true;

            id = _resolvedDynamiteId;
            prefabName = _resolvedDynamitePrefabName;
            Log(string.Format("Resolved Dynamite -> ID {0}, prefab '{1}'", id, prefabName));
            return true;
        }

        // host-only — Harmony patch calls this on the master client when luggage opens
        public static void HandleLuggageOpened(Luggage luggage, Character opener)
        {
            // Returns on non-master clients, so only one machine rolls traps for a given bag.
            if (!PhotonNetwork.IsMasterClient || Instance == null || luggage == null)
                return;

            // Respawn statues and coffins exit here unless TrapRespawnStatue allows them.
            if (IsBlockedLuggage(luggage))
                return;

            Instance.RunTraps(luggage, opener);
        }

        /// <summary>
        /// Returns true only when TrapRespawnStatue is off and the bag matches by name or by spawn
        /// pool. Null luggage or a null Instance returns false, although HandleLuggageOpened has
        /// already rejected null luggage.
        /// </summary>
        private static bool IsBlockedLuggage(Luggage luggage)
        {
            if (luggage == null || Instance == null)
                return false;
            if (Instance.S(Instance.trapRespawnStatue))
                return false;

            // The name match is a case-insensitive substring test, so a name such as
            // "RespawnCoffin" matches both "coffin" and "respawn". A null or empty name never
            // matches.
            var name = luggage.gameObject != null ? luggage.gameObject.name : "";
            var nameBlock = !string.IsNullOrEmpty(name) && (
                name.IndexOf("statue", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("coffin", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("respawn", StringComparison.OrdinalIgnoreCase) >= 0);

            // Both the GetSpawnPool() result and the spawnPool field are compared. Any exception
            // from either leaves poolBlock false, so the name test alone decides.
            var poolBlock = false;
            try
            {
                // RESPAWN_COFFIN = 131072
                poolBlock = (int)luggage.GetSpawnPool() == 131072 || (int)luggage.spawnPool == 131072;
            }
            catch { }

            // Neither test matched, so the bag is rolled normally.
            if (!nameBlock && !poolBlock)
                return false;

            Instance.Log("Skipped traps on '" + name + "' (scout statue / respawn coffin). " 
                + "Set General.TrapRespawnStatue=true to allow traps here.");
            return true;
        }

        /// <summary>
        /// Each TrapRoll pairs a config entry, a log label and a deferred spawn action. Nothing
        /// spawns until FireTrap invokes the action. The lambdas capture origin and opener, and
        /// read their counts and lifetimes through S only when they fire.
        /// </summary>
        private void RunTraps(Luggage luggage, Character opener)
        {
            // The bag's position is captured once. Every trap spawns relative to this point, even
            // if the luggage moves afterwards.
            var origin = luggage.transform.position;
            Log("Luggage trap check at " + Fmt(origin)
                + " (opener: " + (opener != null ? opener.characterName : "unknown")
                + ", bag: " + luggage.gameObject.name + ")");

            // List order sets the cumulative ranges in PickWeightedIndex. With equal weights, each
            // eligible type is still equally likely whatever its position.
            var defs = new List<TrapRoll>
            {
                new TrapRoll(litDynamite, "LIT DYNAMITE", () => StartCoroutine(SpawnLitDynamite(origin))),
                new TrapRoll(scorpions, "SCORPIONS", () => SpawnMobPack(new[] { "0_Items/Scorpion", "Scorpion" }, "scorpion", origin, opener, S(scorpionCountMin), S(scorpionCountMax), S(scorpionLifetime))),
                new TrapRoll(beetles, "BEETLES", () => SpawnMobPack(new[] { "0_Items/Beetle", "Beetle" }, "beetle", origin, opener, S(beetleCountMin), S(beetleCountMax), S(beetleLifetime))),
                new TrapRoll(frogs, "FROG TONGUES", () => SpawnMobPack(new[] { "0_Items/Frog", "Frog", "FrogTongue", "0_Items/FrogTongue" }, "frog", origin, opener, S(frogCountMin), S(frogCountMax), S(frogLifetime))),
                new TrapRoll(scoutmaster, "SCOUTMASTER", () => StartCoroutine(SummonScoutmasters(origin, opener))),
                new TrapRoll(condors, "CONDORS", () => SpawnCondor(origin, opener)),
                new TrapRoll(beeSwarm, "BEE SWARM", () => SpawnBeeSwarm(origin)),
                new TrapRoll(tornado, "TORNADO", () => SpawnTornado(origin)),
                new TrapRoll(zombies, "MUSHROOM ZOMBIES", () => SpawnZombies(origin, opener)),
                new TrapRoll(ghostBall, "GHOST BALL", () => {
                    // The fog-ghost burst plays at once, while the ball itself waits inside the
                    // SpawnGhostBallDelayed coroutine.
                    if (S(ghostBurstParticles))
                        BurstSceneVfx(new[] { "ghosts" }, origin + Vector3.up * 0.35f, 10f, "Fog ghosts", pinToSpawnPos: true);
                    StartCoroutine(SpawnGhostBallDelayed(origin, opener));
                }),
                new TrapRoll(spiders, "SPIDERS", () => SpawnSpiders(origin, opener)),
                new TrapRoll(flytraps, "FLYTRAPS", () => SpawnFlytraps(origin, opener)),
                new TrapRoll(spikeTraps, "SPIKE TRAPS", () => SpawnSpikeTraps(origin, opener)),
                new TrapRoll(thorns, "THORNS", () => ApplyThorns(origin, opener)),
                new TrapRoll(arrowTraps, "ARROW TRAPS", () => SpawnArrowTraps(origin, opener)),
                new TrapRoll(mandrakes, "MANDRAKES", () => SpawnMandrakes(origin)),
                new TrapRoll(antiSphere, "ANTI-GRAV SPHERE", () => SpawnAntiSphere(origin, opener)),
                new TrapRoll(ravens, "RAVENS", () => SpawnRavens(origin)),
                new TrapRoll(jellyfish, "JELLYFISH", () => SpawnJellyfish(origin, opener)),
                new TrapRoll(tumbleweeds, "TUMBLEWEEDS", () => SpawnTumbleweeds(origin, opener)),
                new TrapRoll(explodingMushrooms, "EXPLODING MUSHROOMS", () => SpawnExplodingMushrooms(origin)),
                new TrapRoll(poisonMushrooms, "POISON MUSHROOMS", () => SpawnPoisonMushrooms(origin)),
                new TrapRoll(trickLuggage, "TRICK LUGGAGE", () => StartCoroutine(SpawnTrickLuggage(luggage, origin))),
                new TrapRoll(tickTrap, "TICK TRAP", () => SpawnTickTrap(origin, opener)),
                new TrapRoll(urchins, "URCHINS", () => SpawnUrchins(origin, opener)),
                new TrapRoll(flashPlant, "FLASH PLANT", () => SpawnFlashPlant(origin, opener)),
                new TrapRoll(geysers, "GEYSERS", () => SpawnGeysers(origin, opener)),
                new TrapRoll(eruptions, "ERUPTIONS", () => SpawnEruption(origin)),
            };

            // With 0, the method logs and returns before filtering or rolling anything.
            var maxTraps = S(maxTrapsPerLuggage);
            if (maxTraps == 0)
            {
                Log("No traps — MaxTrapsPerLuggage=0.");
                return;
            }

            // The filter keeps only enabled types with a positive weight, so PickWeightedIndex
            // normally sees a total weight above zero.
            var remaining = new List<TrapRoll>(defs.Count);
            for (int i = 0; i < defs.Count; i++)
            {
                var d = defs[i];
                if (!IsTrapEligible(d.Trap, d.Name, logSkip: true))
                    continue;
                if (S(d.Trap.Chance) <= 0)
                {
                    Log(d.Name + ": skipped (weight 0)");
                    continue;
                }
                remaining.Add(d);
            }

            if (remaining.Count == 0)
            {
                Log("No traps — no eligible types.");
                return;
            }

            // The same chance serves both the gate roll and each extra-trap roll below.
            var bagChance = S(trapChancePercent);
            // Bag-wide roll: same TrapChancePercent decides if ANY trap runs, and the
            // same chance can add more traps after that (up to Max / eligible cap).
            if (!RollPercent(bagChance, "TrapChancePercent"))
            {
                Log("No traps — bag missed TrapChancePercent.");
                return;
            }

            // A negative max caps picks at the eligible count. For example, -1 with 5 eligible
            // types gives 5, and 3 with 2 eligible types gives 2.
            var maxPicks = maxTraps < 0 ? remaining.Count : Mathf.Min(maxTraps, remaining.Count);
            // hits starts at 1 because the gate roll has already passed. Each extra trap needs its
            // own hit, and the first miss stops the loop. With 10%, a bag carries a second trap 1%
            // of the time.
            int hits = 1;
            for (int i = 1; i < maxPicks; i++)
            {
                if (!RollPercent(bagChance, "extra trap " + (i + 1)))
                    break;
                hits++;
            }

            Log(string.Format("Picking {0} trap(s) (MaxTrapsPerLuggage={1}, eligible types={2}).", hits, maxTraps, remaining.Count));

            // Each fired type is removed, so the same type is never picked twice for one bag, and
            // the count check stops the loop if the types run out.
            for (int pick = 0; pick < hits && remaining.Count > 0; pick++)
            {
                var idx = PickWeightedIndex(remaining);
                // -1 comes back only when no positive weight remains among the remaining types.
                if (idx < 0)
                {
                    Log(string.Format("Trap pick failed ({0}/{1}).", pick, hits));
                    break;
                }

                // The type is removed after firing, whether its spawn succeeded or threw.
                FireTrap(remaining[idx].Name, remaining[idx].Spawn);
                remaining.RemoveAt(idx);
            }
        }

        /// <summary>
        /// The catch lets the remaining picks in RunTraps go on after one spawn throws. For
        /// coroutine traps it only covers the StartCoroutine call and the coroutine's first step,
        /// not later steps. The warning goes through Logger directly rather than Log.
        /// </summary>
        private void FireTrap(string name, Action spawn)
        {
            try
            {
                spawn();
            }
            catch (Exception ex)
            {
                Logger.LogWarning(name + ": aborted (" + ex.GetType().Name + "): " + ex.Message);
            }
        }

        /// <summary>
        /// Checks run in order: the group master switch for the trap's AllClients flag, then the
        /// trap's own Enable entry. A master switch that is still null counts as on. logSkip only
        /// controls whether the reason is logged.
        /// </summary>
        private bool IsTrapEligible(TrapChanceConfig trap, string name, bool logSkip)
        {
            if (trap.AllClients && enableAllClientsTraps != null && !S(enableAllClientsTraps))
            {
                if (logSkip) Log(name + ": skipped (All Clients traps disabled)");
                return false;
            }
            if (!trap.AllClients && enableHostOnlyTraps != null && !S(enableHostOnlyTraps))
            {
                if (logSkip) Log(name + ": skipped (Host Only traps disabled)");
                return false;
            }
            if (!S(trap.Enable))
            {
                if (logSkip) Log(name + ": skipped (disabled in config)");
                return false;
            }

            return true;
        }

        private bool RollPercent(int chance, string label)
        {
            // The clamp keeps out-of-range settings meaningful, so 150 becomes 100 and -5 becomes
            // 0.
            chance = Mathf.Clamp(chance, 0, 100);
            // The integer Range excludes its upper bound, so roll is 0..99. Chance 10 hits on
            // rolls 0..9, which is 10 of 100 outcomes. 100 always hits and 0 never does.
            var roll = UnityEngine.Random.Range(0, 100);
            var hit = roll < chance;
            Log(string.Format("{0}: chance={1} roll={2} -> {3}", label, chance, roll, hit ? "HIT" : "miss"));
            return hit;
        }

        /// <summary>
        /// Does a cumulative-weight draw: it sums the weights, rolls in [0, total), and returns the
        /// first index whose running sum exceeds the roll. For example, weights 10, 30, 10 give a
        /// total of 50, so rolls 0..9 pick index 0, 10..39 index 1 and 40..49 index 2. Negative
        /// weights count as 0.
        /// </summary>
        private int PickWeightedIndex(List<TrapRoll> remaining)
        {
            var totalWeight = 0;
            for (int i = 0; i < remaining.Count; i++)
                totalWeight += Mathf.Max(0, S(remaining[i].Trap.Chance));
            if (totalWeight <= 0)
                return -1;

            // The integer Range excludes totalWeight, so a roll can always land inside some
            // entry's range.
            var roll = UnityEngine.Random.Range(0, totalWeight);
            var acc = 0;
            for (int i = 0; i < remaining.Count; i++)
            {
                // Each weight is read again through S here instead of being reused from the first
                // pass.
                var w = Mathf.Max(0, S(remaining[i].Trap.Chance));
                acc += w;
                if (roll < acc)
                {
                    Log(string.Format("{0}: picked (weight={1} roll={2}/{3})", remaining[i].Name, w, roll, totalWeight));
                    return i;
                }
            }

            // Reached only if no running sum exceeds the roll, for example when the second read of
            // the weights differs from the first. The last entry is then used.
            return remaining.Count - 1;
        }

        /// <summary>
        /// Formats a position with two decimals per axis for the log lines.
        /// </summary>
        private static string Fmt(Vector3 v)
            => string.Format("({0:0.00}, {1:0.00}, {2:0.00})", v.x, v.y, v.z);

        /// <summary>
        /// Only x and z are random, within ±xz each, so the default covers a 5-by-5 square around
        /// origin. y is a fixed lift of 0.5 by default, not a random one.
        /// </summary>
        private Vector3 RandomOffset(Vector3 origin, float xz = 2.5f, float y = 0.5f)
            => origin + new Vector3(UnityEngine.Random.Range(-xz, xz), y, UnityEngine.Random.Range(-xz, xz));
    }
}
