/*
 * Sets up config, Harmony patches, Photon callbacks and a roster hotkey, and arranges a one-time
 * catalog pass through the WilIsland scene before the first Airport load so that hazard templates
 * can be cached. There are two ways the pass runs. CatalogThenAirportProcess runs inside a
 * LoadingScreenHandler load. Otherwise OnSceneLoaded reaches TryStartCatalogSandwich, which starts
 * CatalogSandwichRoutine. Both paths load WilIsland, scrape its Map and biomes, run registered
 * post-cache routines, register networked trap prefabs and then load the Airport scene. The flags
 * _catalogLoadStarted, _catalogSandwichActive and the static CatalogLoadInProgress block a second
 * pass and let ShouldSkipCatalogBehaviour pick out WilIsland components while a pass runs. Config
 * entries bound through Track are collected for host sync, and S<T> prefers the host's broadcast
 * values on non-host peers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace TrappedLuggage
{
    [BepInPlugin("telvedex.Trapped_Luggage", "Trapped Luggage", "3.1.0")]
    public partial class TrappedLuggagePlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks, IMatchmakingCallbacks
    {
        /// <summary>
        /// Awake sets this, and OnDestroy clears it only while it still points at this object, so
        /// static helpers such as ShouldSkipCatalogBehaviour must null-check it.
        /// </summary>
        public static TrappedLuggagePlugin Instance { get; private set; }
        private bool _applyingRemoteClone;

        /// <summary>
        /// True while the one-time WilIsland catalog pass is running.
        /// </summary>
        internal static bool CatalogLoadInProgress;

        /// <summary>
        /// Awake creates this with EruptionEventMagic as the Harmony id, and OnDestroy's
        /// UnpatchSelf removes the patches registered under that id.
        /// </summary>
        private Harmony _harmony;
        private PhotonView _tornadoInitView;
        private string _resolvedZombiePrefab;
        private string _resolvedGhostPrefab;
        private string _resolvedAntiSpherePrefab;
        private ushort _resolvedDynamiteId;
        private string _resolvedDynamitePrefabName;
        private bool _dynamiteResolved;
        private const ushort FallbackDynamiteID = 106;

        // ============================================================
        // v3.1 Eruption event bus
        //
        // Single custom Photon event between Trapped_Luggage peers. Lets the host
        // (a) push its synced config values to every other TL peer, and
        // (b) tell every TL peer to start an Eruption windup.
        //
        // Other Trapped_Luggage peers cache the host's settings and use them
        // for any config they didn't set locally. Falls back to local
        // values when no TL peer is seen.

        internal const byte EruptionEventCode = 199;
        /// <summary>
        /// The same string is also used as the Harmony instance id in Awake.
        /// </summary>
        internal const string EruptionEventMagic = "telvedex.Trapped_Luggage"; // identifies our broadcasts vs random Photon traffic

        private const int EruptionEventProtocol = 2;
        /// <summary>
        /// Sub-message bytes carried inside the single EruptionEventCode event, so each value has
        /// to stay distinct from the others.
        /// </summary>
        private const byte SubEruptionTiming = 1;
        private const byte SubHostSettings = 2;                            // synced config entries
        private const byte SubCloneTrap = 3;                              // host-created clone for AllClients trap types
        private const byte SubDynamiteNoCook = 4;

        /// <summary>Set before Instantiate when host or an all-clients clone needs a fast-lit stick.</summary>
        internal static bool NextExplosionNoCook;
        private const byte SubPresence = 5;                                // I have Trapped_Luggage
        // Clone-trap kind bytes.
        private const byte KindSpider = 1;
        private const byte KindFlytrap = 2;
        private const byte KindCondor = 3;
        private const byte KindRaven = 4;
        private const byte KindSpike = 5;
        private const byte KindJellyfish = 6;
        private const byte KindUrchin = 7;
        private const byte KindFlashPlant = 8;
        private const byte KindGeyser = 9;
        private const byte KindExploShroom = 10;
        private const byte KindPoisonShroom = 11;
        private const byte KindAntiSphere = 12;
        private const byte KindEruption = 13;
        private const byte KindGhostVfx = 14;
        private const byte KindRavenVfx = 15;
        private const byte KindTrickLuggage = 16;
        private const byte KindTumbleweed = 17;
        private const byte KindGhostBall = 18;
        private const byte KindArrows = 19;
        private const byte KindThornsStatus = 20;

        /// <summary>
        /// The end-of-pass log prints "none" when this is still null.
        /// </summary>
        private GameObject _eruptionProto;
        /// <summary>
        /// Set as either catalog path begins, and reset only when the direct-load path cannot load
        /// WilIsland, so a later Airport load can try again.
        /// </summary>
        private bool _catalogLoadStarted;
        /// <summary>
        /// Once true, ShouldInsertCatalogBeforeAirport refuses every further pass, and
        /// OnSceneLoaded hides the cover on reaching Airport.
        /// </summary>
        private bool _catalogLoadDone;
        /// <summary>
        /// The Airport scene the direct-load path returns to; CatalogSandwichRoutine falls back to
        /// "Airport" when this is empty.
        /// </summary>
        private string _catalogReturnScene;
        private bool _catalogSandwichActive;      // coroutine is driving a real scene transition
        private GameObject _protoHolder;
        private GameObject _catalogCover;         // camera-only loading blackout
        private bool _loggedNetPrefabs;
        private const string NetPoolPrefix = "TL_Net_";

        // ----- v3.0 config -----
        internal ConfigEntry<bool> enableHostOnlyTraps;
        internal ConfigEntry<bool> enableAllClientsTraps;
        internal ConfigEntry<bool> dynamiteCooksItems;
        internal ConfigEntry<bool> trapRespawnStatue;
        internal ConfigEntry<int> maxTrapsPerLuggage;
        internal ConfigEntry<int> trapChancePercent;    // overall chance to roll any trap
        internal ConfigEntry<bool> enableDebugLogging;
        /// <summary>Press to toggle the roster window.</summary>
        internal ConfigEntry<KeyCode> rosterMenuKey;
        /// <summary>Modifier key that may also be held with the roster key.</summary>
        internal ConfigEntry<KeyCode> rosterMenuModifier;
        /// <summary>When true, both the roster key and modifier key must be held. When false, the roster key alone toggles.</summary>
        internal ConfigEntry<bool> rosterMenuUseModifier;

        /// <summary>
        /// Update logs only the first roster-hotkey exception. This latch is never reset, so a
        /// failure that repeats every frame is logged once.
        /// </summary>
        private bool _rosterHotkeyErrorLogged;

        // ----- v3.0 traps -----
        private TrapChanceConfig litDynamite;
        private ConfigEntry<int> dynamiteCountMin, dynamiteCountMax;
        private ConfigEntry<float> dynamiteFuseSeconds;

        private TrapChanceConfig scorpions;
        private ConfigEntry<int> scorpionCountMin, scorpionCountMax;
        private ConfigEntry<float> scorpionLifetime;

        private TrapChanceConfig beetles;
        private ConfigEntry<int> beetleCountMin, beetleCountMax;
        private ConfigEntry<float> beetleLifetime;

        private TrapChanceConfig frogs;
        private ConfigEntry<int> frogCountMin, frogCountMax;
        private ConfigEntry<float> frogLifetime;

        private TrapChanceConfig scoutmaster;
        private ConfigEntry<int> scoutmasterCountMin, scoutmasterCountMax;
        private ConfigEntry<float> scoutmasterChaseTime;

        private TrapChanceConfig condors;
        private ConfigEntry<float> condorHeight, condorRadius, condorNestHeight, condorLifetime;

        private TrapChanceConfig beeSwarm;
        private ConfigEntry<int> beeSwarmCountMin, beeSwarmCountMax;
        private ConfigEntry<float> beeSwarmAngerTime;

        private TrapChanceConfig tornado;
        private ConfigEntry<int> tornadoCountMin, tornadoCountMax;
        private ConfigEntry<float> tornadoLifetime;

        private TrapChanceConfig zombies;
        private ConfigEntry<int> zombieCountMin, zombieCountMax;
        private ConfigEntry<float> zombieLifetime, zombieChaseTime;

        private TrapChanceConfig ghostBall;
        private ConfigEntry<float> ghostBallLifetime, ghostBallDelay, ghostSpawnDistance, ghostSpawnHeight;
        private ConfigEntry<bool> ghostBurstParticles;
        private ConfigEntry<float> ghostFaceTime, ghostChargeSpeedMult;

        private TrapChanceConfig spiders;
        private ConfigEntry<float> spiderHeight, spiderLifetime, spiderDropDelay;

        private TrapChanceConfig flytraps;
        private ConfigEntry<int> flytrapCountMin, flytrapCountMax;

        private TrapChanceConfig spikeTraps;
        private ConfigEntry<int> spikeTrapCountMin, spikeTrapCountMax;

        private TrapChanceConfig thorns;
        private ConfigEntry<int> thornCount;
        private ConfigEntry<bool> thornsSpawnCactusBalls;
        private ConfigEntry<int> cactusBallCountMin, cactusBallCountMax;

        private TrapChanceConfig arrowTraps;
        private ConfigEntry<int> arrowCountMin, arrowCountMax;

        private TrapChanceConfig mandrakes;
        private ConfigEntry<int> mandrakeCountMin, mandrakeCountMax;

        private TrapChanceConfig antiSphere;
        private ConfigEntry<int> antiSphereCountMin, antiSphereCountMax;

        private TrapChanceConfig ravens;
        private ConfigEntry<int> ravenCountMin, ravenCountMax;
        private ConfigEntry<bool> ravenBurstParticles;
        private ConfigEntry<float> ravenFlyLifetime;

        private TrapChanceConfig jellyfish;
        private ConfigEntry<int> jellyfishCountMin, jellyfishCountMax;

        private TrapChanceConfig tumbleweeds;
        private ConfigEntry<int> tumbleweedCountMin, tumbleweedCountMax;

        private TrapChanceConfig explodingMushrooms;
        private ConfigEntry<int> explodingMushroomCountMin, explodingMushroomCountMax;

        private TrapChanceConfig poisonMushrooms;
        private ConfigEntry<int> poisonMushroomCountMin, poisonMushroomCountMax;

        private TrapChanceConfig trickLuggage;

        private TrapChanceConfig tickTrap;
        private ConfigEntry<int> tickCountMin, tickCountMax;

        private TrapChanceConfig urchins;
        private ConfigEntry<int> urchinCountMin, urchinCountMax;

        private TrapChanceConfig flashPlant;
        private ConfigEntry<int> flashPlantCountMin, flashPlantCountMax;

        private TrapChanceConfig geysers;
        private ConfigEntry<int> geyserCountMin, geyserCountMax;
        private ConfigEntry<float> geyserKnockbackMult;
        private ConfigEntry<float> geyserVerticalKnockbackMult;
        private ConfigEntry<float> geyserParticleSpeedMult;
        private ConfigEntry<float> geyserRangeMult;

        private TrapChanceConfig eruptions;
        private ConfigEntry<float> eruptionWindupSpeed;
        private ConfigEntry<float> eruptionSkipAheadSeconds;

        // ----- v3.0 runtime -----
        private bool _haveHostSettings;   // we've at least seen one TL peer's broadcast

        // ----------------------- WilIsland post-cache routines -----------------------

        public static bool RegisterWilIslandPostCacheRoutine(Func<IEnumerator> routine)
        {
            if (routine == null) return false;
            if (WilIslandPostCacheRoutines.Contains(routine)) return true;
            WilIslandPostCacheRoutines.Add(routine);
            return true;
        }

        /// <summary>
        /// How many factories are registered; each catalog pass runs all of them.
        /// </summary>
        public static int WilIslandPostCacheRoutineCount
        {
            get { return WilIslandPostCacheRoutines.Count; }
        }

        /// <summary>
        /// Runs the factories in registration order, one after another, and passes each routine's
        /// yielded values up so the enclosing coroutine waits on them. Count is re-read on every
        /// loop, so factories registered during the pass are run too. Only the factory call itself
        /// is wrapped in try/catch; a factory that throws or returns null is skipped.
        /// </summary>
        private IEnumerator RunWilIslandPostCacheRoutines()
        {
            if (WilIslandPostCacheRoutines.Count == 0) yield break;
            Log("[Trapped Luggage] Running " + WilIslandPostCacheRoutines.Count + " WilIsland post-cache routine(s).");

            for (int i = 0; i < WilIslandPostCacheRoutines.Count; i++)
            {
                Func<IEnumerator> factory = WilIslandPostCacheRoutines[i];
                if (factory == null) continue;

                IEnumerator routine;
                try
                {
                    routine = factory();
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("[Trapped Luggage] WilIsland post-cache routine failed to start: " + ex.Message);
                    continue;
                }
                if (routine == null) continue;

                while (routine.MoveNext()) yield return routine.Current;
            }
        }

        /// <summary>
        /// True only for an Airport-named scene when no pass has started, is running or has
        /// finished. For example, the first "Airport" load gives true, and after a completed pass
        /// it gives false.
        /// </summary>
        internal bool ShouldInsertCatalogBeforeAirport(string sceneName)
        {
            if (_catalogLoadDone || _catalogLoadStarted || _catalogSandwichActive) return false;
            return IsAirportName(sceneName);
        }

        /// <summary>
        /// The flags are set before StartCoroutine, so ShouldSkipCatalogBehaviour and
        /// ShouldInsertCatalogBeforeAirport treat the pass as active from this call on.
        /// </summary>
        internal void StartAirportSandwichFromDirectLoad(string airportName)
        {
            ShowCatalogCover();
            _catalogLoadStarted = true;
            _catalogSandwichActive = true;
            CatalogLoadInProgress = true;
            _catalogReturnScene = airportName;
            StartCoroutine(CatalogSandwichRoutine());
        }

        /// <summary>
        /// Both scene loads run through handler.LoadSceneProcess inside one enumerator, so the
        /// game's loading screen spans WilIsland and Airport. The WilIsland load is non-networked
        /// with no spawn wait and no extra time; the caller's arguments apply only to the Airport
        /// load. This path never resets _catalogLoadStarted, so it gets one attempt.
        /// </summary>
        internal IEnumerator CatalogThenAirportProcess(LoadingScreenHandler handler, string airportName, bool networked, bool yieldForCharacterSpawn, float extraYieldTimeOnEnd)
        {
            ShowCatalogCover();
            _catalogLoadStarted = true;
            _catalogSandwichActive = true;
            CatalogLoadInProgress = true;

            Log("Airport load intercepted — WilIsland catalog under the loading screen, then Airport. Once per session.");

            string wil = ResolveWilIslandSceneName();
            IEnumerator wilLoad = handler.LoadSceneProcess(wil, false, false, 0f);
            while (wilLoad.MoveNext()) yield return wilLoad.Current;

            // Waits two frames after the load before scraping, which gives the new scene's objects
            // frames to initialise.
            yield return null;
            yield return null;

            // A scrape failure is logged rather than rethrown, so post-cache routines still run
            // and Airport still loads.
            try
            {
                if (TryGetLoadedWilIsland(out Scene wilScene)) CacheWilIslandMap(wilScene);
                CacheAllHazardTemplatesFromLoadedBiomes("WilIslandSandwich");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Catalog sandwich scrape failed: " + ex.Message);
            }

            IEnumerator postCache = RunWilIslandPostCacheRoutines();
            while (postCache.MoveNext()) yield return postCache.Current;

            // The flags are cleared only after the post-cache routines finish, so WilIsland
            // components stay skipped through them. Prefab registration follows the scrape so that
            // it runs once templates have been cached.
            _catalogLoadDone = true;
            _catalogSandwichActive = false;
            CatalogLoadInProgress = false;
            RegisterNetworkedTrapPrefabs();
            Log(string.Format("Catalog sandwich done. eruption={0} trapProtos={1}. Continuing to '{2}'.",
                _eruptionProto != null ? _eruptionProto.name : "none", _trapProtos.Count, airportName));

            IEnumerator airportLoad = handler.LoadSceneProcess(airportName, networked, yieldForCharacterSpawn, extraYieldTimeOnEnd);
            while (airportLoad.MoveNext()) yield return airportLoad.Current;

            // The black cover is removed only after the Airport load has finished.
            HideCatalogCover();
        }

        /// <summary>Alternate path if harmony-on-instance is skipped: direct to airport still gets a WilIsland pass first.</summary>
        private void TryStartCatalogSandwich(string current)
        {
            if (!ShouldInsertCatalogBeforeAirport(current)) return;
            StartAirportSandwichFromDirectLoad(current);
        }

        /// <summary>
        /// Tries the resolved name first, then each literal spelling unless it was the one just
        /// tried; LoadSceneAsync returns null for a scene it cannot load. If every attempt fails,
        /// all three flags are reset so a later Airport load can retry, and the cover is removed.
        /// </summary>
        private IEnumerator CatalogSandwichRoutine()
        {
            string back = string.IsNullOrEmpty(_catalogReturnScene) ? "Airport" : _catalogReturnScene;
            string wil = ResolveWilIslandSceneName();
            Log("Catalog sandwich: '" + wil + "' (Single), then '" + back + "'. Once per session.");

            // Single mode unloads the current scene, which is why the routine later makes a second
            // Single load back to the return scene.
            AsyncOperation op = SceneManager.LoadSceneAsync(wil, LoadSceneMode.Single);
            if (op == null && !wil.Equals("WilIsland", StringComparison.OrdinalIgnoreCase))
                op = SceneManager.LoadSceneAsync("WilIsland", LoadSceneMode.Single);
            if (op == null && !wil.Equals("Willsland", StringComparison.OrdinalIgnoreCase))
                op = SceneManager.LoadSceneAsync("Willsland", LoadSceneMode.Single);
            if (op == null)
            {
                Logger.LogWarning("Catalog sandwich: could not load WilIsland.");
                _catalogSandwichActive = false;
                CatalogLoadInProgress = false;
                _catalogLoadStarted = false;
                HideCatalogCover();
                yield break;
            }

            while (!op.isDone) yield return null;

            yield return null;
            yield return null;
            try
            {
                if (TryGetLoadedWilIsland(out Scene wilScene)) CacheWilIslandMap(wilScene);
                CacheAllHazardTemplatesFromLoadedBiomes("WilIslandSandwich");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Catalog sandwich scrape failed: " + ex.Message);
            }

            IEnumerator postCache = RunWilIslandPostCacheRoutines();
            while (postCache.MoveNext()) yield return postCache.Current;

            // The pass is marked finished before the return load, so the OnSceneLoaded call for
            // that Airport load will not start another pass.
            _catalogLoadDone = true;
            _catalogSandwichActive = false;
            CatalogLoadInProgress = false;
            RegisterNetworkedTrapPrefabs();
            Log(string.Format("Catalog sandwich done. eruption={0} trapProtos={1}. Loading '{2}'.",
                _eruptionProto != null ? _eruptionProto.name : "none", _trapProtos.Count, back));

            // If the return load fails, only the cover is removed; the flags already mark the pass
            // as done, so no retry follows.
            op = SceneManager.LoadSceneAsync(back, LoadSceneMode.Single);
            if (op == null)
            {
                Logger.LogWarning("Catalog sandwich: failed to return to '" + back + "'.");
                HideCatalogCover();
                yield break;
            }
            while (!op.isDone) yield return null;

            HideCatalogCover();
        }

        /// <summary>Black camera only (depth 1000) — keeps the game's loading screen visible.</summary>
        internal void ShowCatalogCover()
        {
            if (_catalogCover != null) return;
            _catalogCover = new GameObject("TL_CatalogCover");
            DontDestroyOnLoad(_catalogCover);
            Camera cam = _catalogCover.AddComponent<Camera>();
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = Color.black;
            cam.cullingMask = 0;
            cam.depth = 1000f;
            cam.allowHDR = false;
            cam.allowMSAA = false;
            cam.useOcclusionCulling = false;
        }

        /// <summary>
        /// Does nothing if no cover exists; both catalog paths and OnSceneLoaded may call it for
        /// the same load.
        /// </summary>
        internal void HideCatalogCover()
        {
            if (_catalogCover == null) return;
            Destroy(_catalogCover);
            _catalogCover = null;
        }

        /// <summary>
        /// Matches either exact spelling, or any name that contains both "Wil" and "Island" in any
        /// case. For example, "WilIsland_Night" gives true, and "Island" alone gives false.
        /// </summary>
        internal static bool IsWilIslandName(string n)
        {
            if (string.IsNullOrEmpty(n)) return false;
            // "WilIsland" and "Willsland" spellings.
            if (n.Equals("WilIsland", StringComparison.OrdinalIgnoreCase)) return true;
            if (n.Equals("Willsland", StringComparison.OrdinalIgnoreCase)) return true;
            return n.IndexOf("Wil", StringComparison.OrdinalIgnoreCase) >= 0 &&
                   n.IndexOf("Island", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A substring match in any case, so "Airport_Lobby" counts as Airport; null or empty gives
        /// false.
        /// </summary>
        private static bool IsAirportName(string n)
        {
            return !string.IsNullOrEmpty(n) && n.IndexOf("Airport", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// True for components in a WilIsland scene while the mod is still running its one-time catalog pass.
        /// </summary>
        internal static bool ShouldSkipCatalogBehaviour(Component c)
        {
            if (c == null || c.gameObject == null) return false;
            if (!IsWilIslandName(c.gameObject.scene.name)) return false;
            if (CatalogLoadInProgress) return true;
            if (Instance != null && Instance._catalogSandwichActive) return true;
            return false;
        }

        // ----------------------- lifecycle -----------------------

        private void Awake()
        {
            // SetupConfig runs before any Log call that must print; Log drops messages while
            // enableDebugLogging is still null.
            Instance = this;
            SetupConfig();
            // Always logged, regardless of Debug_Logging.
            WriteInfo("Trapped Luggage v3.1.0 loaded!");
            _harmony = new Harmony(EruptionEventMagic);
            _harmony.PatchAll();
            SceneManager.sceneLoaded += OnSceneLoaded;
            // Registers this object for the three Photon callback interfaces it implements;
            // OnDestroy removes the registration.
            PhotonNetwork.AddCallbackTarget(this);
            ModRosterMenu.Ensure();
            // If we hot-loaded into an already-existing room (rare but possible)
            // announce ourselves so the host pushes its settings.
            if (PhotonNetwork.InRoom)
            {
                BroadcastPresence();
                // Only the master client pushes settings; other peers only announce themselves.
                if (PhotonNetwork.IsMasterClient) BroadcastHostSettings();
            }
            Log("Harmony patches applied.");
        }

        /// <summary>
        /// Handles both kinds of path separator and strips only the last extension. For example,
        /// "Assets/Scenes/WilIsland.unity" gives "WilIsland", and null or empty gives "".
        /// </summary>
        private static string FileNameNoExt(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            int slash = Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\'));
            string file = slash >= 0 ? path.Substring(slash + 1) : path;
            int dot = file.LastIndexOf('.');
            return dot >= 0 ? file.Substring(0, dot) : file;
        }

        /// <summary>Finds the WilIsland scene name among the build scenes.</summary>
        private string ResolveWilIslandSceneName()
        {
            int n = SceneManager.sceneCountInBuildSettings;
            var names = new List<string>();
            string hit = null;
            for (int i = 0; i < n; i++)
            {
                string p = SceneUtility.GetScenePathByBuildIndex(i);
                string file = FileNameNoExt(p);
                names.Add(file);
                if (hit == null && IsWilIslandName(file)) hit = file;
            }
            Log("Build scenes (" + names.Count + "): " + string.Join(", ", names.ToArray()));
            return hit ?? "WilIsland";
        }

        /// <summary>
        /// Returns the first valid, loaded, WilIsland-named scene, and default(Scene) with false
        /// when there is none.
        /// </summary>
        private bool TryGetLoadedWilIsland(out Scene scene)
        {
            int n = SceneManager.sceneCount;
            for (int i = 0; i < n; i++)
            {
                Scene s = SceneManager.GetSceneAt(i);
                if (s.IsValid() && s.isLoaded && IsWilIslandName(s.name))
                {
                    scene = s;
                    return true;
                }
            }
            scene = default(Scene);
            return false;
        }

        /// <summary>
        /// Unlike TryGetLoadedWilIsland, this caches from every loaded WilIsland-named scene, not
        /// just the first.
        /// </summary>
        private void CacheWilIslandMapScenes()
        {
            int n = SceneManager.sceneCount;
            for (int i = 0; i < n; i++)
            {
                Scene scene = SceneManager.GetSceneAt(i);
                if (scene.IsValid() && scene.isLoaded && IsWilIslandName(scene.name))
                    CacheWilIslandMap(scene);
            }
        }

        /// <summary>
        /// Only root objects named exactly "Map" are used. Each direct child is logged with its
        /// active state and scanned, and then the root itself is scanned.
        /// </summary>
        private void CacheWilIslandMap(Scene scene)
        {
            if (!scene.IsValid() || !scene.isLoaded) return;
            GameObject[] roots = scene.GetRootGameObjects();
            for (int r = 0; r < roots.Length; r++)
            {
                GameObject root = roots[r];
                if (root == null || root.name != "Map") continue;
                Log(string.Format("WilIsland Map in '{0}': children={1}", scene.name, root.transform.childCount));
                for (int c = 0; c < root.transform.childCount; c++)
                {
                    Transform child = root.transform.GetChild(c);
                    if (child == null) continue;
                    Log(string.Format("  Map/{0} active={1}", child.name, child.gameObject.activeSelf));
                    CacheHazardsUnder(child.gameObject);
                }
                CacheHazardsUnder(root);
            }
        }

        /// <summary>
        /// WilIsland loads are scraped and return early, so they never start a catalog pass; this
        /// scrape also runs during CatalogSandwichRoutine's own WilIsland load. Scenes whose name
        /// contains "Title" are skipped completely. Every other scene is scraped, then checked for
        /// Airport.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (!scene.IsValid()) return;
            string raw = scene.name ?? "";

            if (IsWilIslandName(raw))
            {
                try
                {
                    CacheWilIslandMap(scene);
                    CacheAllHazardTemplatesFromLoadedBiomes("WilIsland:" + mode.ToString());
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("WilIsland scrape failed: " + ex.Message);
                }
                return;
            }

            if (raw.IndexOf("Title", StringComparison.OrdinalIgnoreCase) >= 0) return;
            try
            {
                CacheAllHazardTemplatesFromLoadedBiomes("SceneLoaded:" + raw);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Hazard cache at scene '" + raw + "' failed: " + ex.Message);
            }
            // On the return to Airport after a finished pass, the cover is removed here as well as
            // in the routine.
            if (IsAirportName(raw) && _catalogLoadDone)
                HideCatalogCover();
            // For a first Airport load with no pass yet, this starts the direct-load path, which
            // swaps to WilIsland and then reloads Airport.
            TryStartCatalogSandwich(raw);
        }

        /// <summary>
        /// The toggle is checked first, so Escape closes the roster only on a frame when the hotkey
        /// was not pressed and the window is open.
        /// </summary>
        private void Update()
        {
            try
            {
                if (IsRosterHotkeyDown())
                    ModRosterMenu.Toggle();
                else if (ModRosterMenu.IsOpen && UnityEngine.Input.GetKeyDown(KeyCode.Escape))
                    ModRosterMenu.Close();
            }
            catch (Exception ex)
            {
                if (_rosterHotkeyErrorLogged) return;
                _rosterHotkeyErrorLogged = true;
                Logger.LogWarning("Roster hotkey failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Undoes each Awake registration, and drops the static Instance only if it still refers to
        /// this object.
        /// </summary>
        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            PhotonNetwork.RemoveCallbackTarget(this);
            ModRosterMenu.DestroyInstance();
            _harmony?.UnpatchSelf();
            if (Instance == this) Instance = null;
        }

        // ----------------------- config setup -----------------------

        /// <summary>Binds the enable switch and chance weight for one trap type.</summary>
        private TrapChanceConfig BindTrap(string prefix, int defaultChance = 10, bool allClients = false, bool defaultEnable = true)
        {
            string section = allClients ? "AllClients" : "HostOnly";
            return new TrapChanceConfig
            {
                Enable = Track(Config.Bind(section, prefix + "Enable", defaultEnable,
                    allClients
                        ? "Enable " + prefix + ". Scene/WilIsland clone — every player who should see it needs this mod."
                        : "Enable " + prefix + ". Photon spawn — the whole lobby sees it even if only the host has this mod.")),
                Chance = Track(Config.Bind(section, prefix + "_ChancePercent", defaultChance,
                    "Relative weight for " + prefix + " after the bag has already rolled a trap. Higher = more likely than other enabled types. 0 = never picked.")),
                AllClients = allClients,
                Section = section,
                Prefix = prefix,
            };
        }

        /// <summary>
        /// Puts the option beside its trap. For example, Prefix "Geysers" with suffix "RangeMult"
        /// gives the key "Geysers_RangeMult" in the trap's section.
        /// </summary>
        private ConfigEntry<T> BindOpt<T>(TrapChanceConfig trap, string suffix, T defaultValue, string description)
        {
            return Track(Config.Bind(trap.Section, trap.Prefix + "_" + suffix, defaultValue, description));
        }

        /// <summary>
        /// Each non-null entry bound through BindTrap or BindOpt joins _syncedConfig; the entry is
        /// returned unchanged so calls can be chained.
        /// </summary>
        private ConfigEntry<T> Track<T>(ConfigEntry<T> entry)
        {
            if (entry != null) _syncedConfig.Add(entry);
            return entry;
        }

        // ----------------------- logging -----------------------

        /// <summary>Extra detail only when Debug_Logging is ON. Errors / lifecycle still use LogInfo/LogWarning.</summary>
        internal void Log(string message)
        {
            if (enableDebugLogging == null || !enableDebugLogging.Value) return;
            WriteInfo(message);
        }

        /// <summary>
        /// Writes regardless of Debug_Logging; Awake uses it for the load banner.
        /// </summary>
        private void WriteInfo(string message)
        {
            Logger.LogInfo(message);
        }

        // ------- v3.0 payload helpers -------

        /// <summary>Honors host-broadcast settings for any non-host TL peer; otherwise reads local config.</summary>
        internal T S<T>(ConfigEntry<T> entry)
        {
            if (entry == null) return default(T);
            if (PhotonNetwork.IsMasterClient || !_haveHostSettings) return entry.Value;

            object raw;
            if (_hostSettings.TryGetValue(ConfigKey(entry), out raw) && raw != null)
            {
                if (raw is T) return (T)raw;
                try { return (T)Convert.ChangeType(raw, typeof(T)); }
                catch { }
            }
            return entry.Value;
        }

        /// <summary>
        /// Builds "Section.Key", for example "HostOnly.Scorpions_ChancePercent"; _hostSettings is
        /// looked up by this same key format.
        /// </summary>
        private static string ConfigKey(ConfigEntryBase entry)
        {
            return entry.Definition.Section + "." + entry.Definition.Key;
        }
    }
}
