/*
 * A BepInEx plugin for a Photon game uses this part of its class to produce trap effects when
 * luggage is opened. It spawns map props through a chain of fallbacks, summons Scoutmasters one at
 * a time to hunt whoever stands nearest, and swaps an opened bag for a toothy trick-luggage
 * visual, with a drowsy fog as the fallback. The Harmony patches at the end hand certain scene
 * loads to the plugin's own routines. They also run a replacement physics tick for flytraps that
 * have no valid network view. Spawned objects are named with "TrappedLuggage" so that template
 * searches can skip them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;
using Photon.Pun;
using Photon.Realtime;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Zorro.Core;
using Zorro.Core.Serizalization;
using Object = UnityEngine.Object;

namespace TrappedLuggage;

public partial class TrappedLuggagePlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks, IMatchmakingCallbacks {
    /// <summary>
    /// Maps a prop key to the key used to spawn it; TrySpawnMapProp overwrites an entry with
    /// NetPoolKey(cacheKey) once a networked instantiate for that key succeeds.
    /// </summary>
    private readonly Dictionary<string, string> _prefabCache = new Dictionary<string, string>();
    private readonly Dictionary<int, GameObject> _hazardProtos = new Dictionary<int, GameObject>();
    private readonly Dictionary<string, GameObject> _trapProtos = new Dictionary<string, GameObject>();
    private readonly HashSet<int> _peersWithMod = new HashSet<int>();
    private readonly List<EruptionTune> _pendingEruptionTunes = new List<EruptionTune>();
    private readonly HashSet<int> _timedEruptionIds = new HashSet<int>();
    private readonly List<ConfigEntryBase> _syncedConfig = new List<ConfigEntryBase>();
    private readonly Dictionary<string, object> _hostSettings = new Dictionary<string, object>();

    internal static readonly HashSet<int> OurTornadoViewIds = new HashSet<int>();
    internal static readonly HashSet<int> OurRavenViewIds = new HashSet<int>();
    internal static readonly HashSet<int> OurTumbleweedIds = new HashSet<int>();
    internal static readonly HashSet<int> OurZombieViewIds = new HashSet<int>();
    internal static readonly HashSet<int> OurDynamiteViewIds = new HashSet<int>();
    internal static readonly HashSet<int> OurCondorIds = new HashSet<int>();
    internal static readonly HashSet<int> OurMobIds = new HashSet<int>();
    internal static float PendingTornadoLifetime = 5f;

    private static readonly string[] NetworkedTrapKeys = new string[] { "spider", "flytrap", "condor", "voicethief", "spiketrap", "jellyfish", "ghostball", "antisphere" };
    private static readonly List<Func<IEnumerator>> WilIslandPostCacheRoutines = new List<Func<IEnumerator>>();
    private static readonly RunSettings.SETTINGTYPE[] HazardSettingsToCache = new RunSettings.SETTINGTYPE[] {
        RunSettings.SETTINGTYPE.Hazard_Spiders,
        RunSettings.SETTINGTYPE.Hazard_FlyTraps,
        RunSettings.SETTINGTYPE.Hazard_Jellyfish,
        RunSettings.SETTINGTYPE.Hazard_Tornadoes,
        RunSettings.SETTINGTYPE.Hazard_Thorns,
        RunSettings.SETTINGTYPE.Hazard_Eruptions,
        RunSettings.SETTINGTYPE.Hazard_Urchins,
        RunSettings.SETTINGTYPE.Hazard_Crabs,
        RunSettings.SETTINGTYPE.Hazard_Beehives,
        RunSettings.SETTINGTYPE.Hazard_Zombies,
        RunSettings.SETTINGTYPE.Hazard_Geysers,
        RunSettings.SETTINGTYPE.Hazard_Dynamite,
        RunSettings.SETTINGTYPE.Hazard_Tumbleweeds,
        RunSettings.SETTINGTYPE.Hazard_Scorpions,
        RunSettings.SETTINGTYPE.Hazard_Condors
    };

    // --------------------------------------------------------------- Spawning

    private GameObject TrySpawnMapProp<T>(string cacheKey, string[] resourceNames, Vector3 pos, Quaternion rot) where T : Component {
        // Tries four routes in order and returns the first object obtained: a direct instantiate,
        // a networked resource spawn located by proximity, a networked pool instantiate, and
        // finally a local clone of a prototype or scene template. It returns null only when all
        // four fail.
        GameObject spawned = TryInstantiate(cacheKey, resourceNames, pos, rot);
        if (IsUsableSpawn(spawned)) {
            spawned.SetActive(true);
            return spawned;
        }

        // SpawnResourceNetworked only reports whether the RPC was sent, not the object it creates,
        // so each successful path is followed by a search for a T near the requested position.
        for (int i = 0; i < resourceNames.Length; i++) {
            if (!SpawnResourceNetworked(resourceNames[i], pos)) continue;

            // Inactive objects are included, so a freshly spawned prop that has not been enabled
            // yet can still be found and activated below.
            T[] found = Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            T nearest = null;
            // Only components strictly closer than 2.5 units qualify, and the closest one wins.
            // For example, objects at 1.0 and 2.0 units give the 1.0 one, and an object at 3.0
            // units is ignored.
            float nearestDistance = 2.5f;
            for (int k = 0; k < found.Length; k++) {
                if (found[k] == null) continue;
                float distance = Vector3.Distance(found[k].transform.position, pos);
                if (distance < nearestDistance) {
                    nearestDistance = distance;
                    nearest = found[k];
                }
            }
            if (nearest != null) {
                nearest.gameObject.SetActive(true);
                return nearest.gameObject;
            }
        }

        GameObject networked = TryInstantiateNetworked(cacheKey, pos, rot);
        if (IsUsableSpawn(networked)) {
            networked.SetActive(true);
            // Later lookups of this key then resolve to the network pool key that just worked.
            _prefabCache[cacheKey] = NetPoolKey(cacheKey);
            return networked;
        }

        // The second lookup lowers the type name, so for T = VenusFlyTrap it tries the key
        // "venusflytrap".
        GameObject proto = GetProto(cacheKey) ?? GetProto(typeof(T).Name.ToLowerInvariant());
        T template;
        if (proto == null) {
            template = FindSceneTemplate<T>();
        } else {
            template = proto.GetComponent<T>() ?? proto.GetComponentInChildren<T>(true);
        }
        // No template anywhere means the prop cannot be produced at all, and the caller gets null.
        if (template == null) return null;

        spawned = Object.Instantiate(template.gameObject, pos, rot);
        // The "TrappedLuggage" suffix is what FindSceneTemplate filters on, so this clone is never
        // picked as a template later.
        spawned.name = typeof(T).Name + "_TrappedLuggage";
        spawned.SetActive(true);
        // Every PhotonView is removed at once, so the clone carries no network identity and exists
        // only on this client.
        PhotonView[] views = spawned.GetComponentsInChildren<PhotonView>(true);
        for (int i = 0; i < views.Length; i++) {
            if (views[i] != null) Object.DestroyImmediate(views[i]);
        }
        Log(typeof(T).Name + " cloned locally — host will replicate to other modded clients.");
        return spawned;
    }

    private static bool IsUsableSpawn(GameObject go) {
        // This uses Unity's overloaded null check, so an object that has already been destroyed
        // also counts as unusable.
        return go != null;
    }

    private T FindSceneTemplate<T>() where T : Component {
        // The search order is a registered prototype first, then an active, visible scene object,
        // then anything Unity holds in memory, with scene objects preferred over assets.
        GameObject proto = GetProto(ProtoKeyFor(typeof(T)));
        if (proto != null) {
            T fromProto = proto.GetComponent<T>() ?? proto.GetComponentInChildren<T>(true);
            if (fromProto != null) return fromProto;
        }

        // Without FindObjectsInactive.Include, this only returns active objects.
        T[] live = Object.FindObjectsByType<T>(FindObjectsSortMode.None);
        for (int i = 0; i < live.Length; i++) {
            T candidate = live[i];
            if (candidate == null || candidate.gameObject == null) continue;
            GameObject go = candidate.gameObject;
            if (!go.scene.IsValid()) continue;
            if (go.hideFlags != HideFlags.None) continue;
            if (!go.activeInHierarchy) continue;
            // The plugin's own clones are skipped, so a spawned trap never becomes the template
            // for the next one.
            if (go.name != null && go.name.Contains("TrappedLuggage")) continue;
            return candidate;
        }

        // FindObjectsOfTypeAll also returns inactive objects and loaded assets. Assets are the
        // entries whose scene is invalid.
        T[] all = Resources.FindObjectsOfTypeAll<T>();
        T assetTemplate = null;
        T sceneTemplate = null;
        for (int i = 0; i < all.Length; i++) {
            T candidate = all[i];
            if (candidate == null || candidate.gameObject == null) continue;
            GameObject go = candidate.gameObject;
            if (go.name != null && go.name.Contains("TrappedLuggage")) continue;
            // Objects whose names start with "TL_" are excluded from templates as well.
            if (go.name != null && go.name.StartsWith("TL_")) continue;
            if (!go.scene.IsValid()) {
                if (assetTemplate == null) assetTemplate = candidate;
            } else if (sceneTemplate == null && go.hideFlags == HideFlags.None) {
                sceneTemplate = candidate;
            }
        }
        // The first hidden-flag-free scene object is returned if there is one; otherwise the first
        // asset; otherwise null.
        return sceneTemplate ?? assetTemplate;
    }

    private bool IsPhotonPrefabRegistered(string key, GameObject template) {
        // The check only works when the prefab pool is PUN's DefaultPool; with any other pool this
        // returns false.
        DefaultPool pool = PhotonNetwork.PrefabPool as DefaultPool;
        if (pool == null || pool.ResourceCache == null || template == null) return false;
        // The template argument is only null-checked. The result depends on whether the
        // DefaultPool cache holds a non-null entry for the key.
        return pool.ResourceCache.ContainsKey(key) && pool.ResourceCache[key] != null;
    }

    private bool SpawnResourceNetworked(string resourcePath, Vector3 pos) {
        try {
            if (GameUtils.instance == null) return false;
            // If the resource path does not load locally, nothing is sent, so the game never
            // receives a spawn request for an unknown path.
            if (Resources.Load(resourcePath) == null) return false;
            // RpcTarget.All spawns the resource on every client, including this one.
            GameUtils.instance.SpawnResourceAtPositionNetworked(resourcePath, pos, RpcTarget.All);
            return true;
        } catch (Exception ex) {
            Log("SpawnResourceNetworked(" + resourcePath + ") failed: " + ex.Message);
            return false;
        }
    }

    private IEnumerator DestroyAfter(GameObject go, float seconds) {
        yield return new WaitForSeconds(seconds);
        if (go == null) yield break;
        PhotonView view = go.GetComponent<PhotonView>() ?? go.GetComponentInChildren<PhotonView>(true);
        // A networked destroy is only tried when the object has an assigned view ID and the client
        // is in a room; otherwise the object is destroyed locally.
        if (view != null && view.ViewID > 0 && PhotonNetwork.InRoom) {
            try {
                PhotonNetwork.Destroy(go);
                // After a networked destroy succeeds, the local Object.Destroy below is skipped.
                // If it throws, execution falls through to the local destroy.
                yield break;
            } catch {
            }
        }
        Object.Destroy(go);
    }

    // ------------------------------------------------------------ Scoutmaster

    private IEnumerator SummonScoutmasters(Vector3 luggagePos, Character target) {
        // Random.Range with ints excludes the maximum, so the +1 makes the configured max
        // inclusive: min 1 and max 3 yield 1, 2 or 3. Mathf.Max forces at least one even when the
        // config gives 0 or a max below the min.
        int count = Mathf.Max(1, UnityEngine.Random.Range(S<int>(scoutmasterCountMin), S<int>(scoutmasterCountMax) + 1));
        for (int i = 0; i < count; i++) {
            Vector3 pos = SpreadAround(luggagePos + Vector3.up * 2f, i, count, 2f);
            // Each summon runs to completion before the next starts, so each one's before/after
            // snapshot picks out only its own new Scoutmaster.
            yield return SummonScoutmaster(pos, target);
        }
    }

    private IEnumerator SummonScoutmaster(Vector3 teleportPos, Character target) {
        // Instance IDs are taken before spawning so the new Scoutmaster can be told apart from
        // existing ones if the returned object carries no Scoutmaster component.
        HashSet<int> before = SnapshotScoutmasterIds();
        Log(string.Format("Spawning a new Scoutmaster at {0} (already active={1}).", Fmt(teleportPos), Scoutmaster.AllScoutmasters.Count));

        GameObject go;
        try {
            // The character is created as a Photon room object rather than one owned by this
            // player.
            go = PhotonNetwork.InstantiateRoomObject("Character_Scoutmaster", teleportPos, Quaternion.identity, 0, null);
        } catch (Exception ex) {
            Logger.LogWarning("Failed to spawn Scoutmaster: " + ex.Message);
            yield break;
        }

        Scoutmaster sm = FindNewScoutmaster(go, before);
        // The Scoutmaster is polled up to 12 times at 0.25 s, about 3 seconds in total, until it
        // has a character and a PhotonView.
        for (int i = 0; i < 12; i++) {
            if (sm != null && sm.character != null && (sm.view != null || sm.GetComponent<PhotonView>() != null)) {
                break;
            }
            yield return new WaitForSeconds(0.25f);
            if (sm == null) sm = FindNewScoutmaster(go, before);
        }

        if (sm == null || sm.character == null) {
            Logger.LogWarning("Scoutmaster unavailable after spawn attempts.");
            yield break;
        }

        PhotonView smView = sm.view ?? sm.GetComponent<PhotonView>();
        if (smView == null) {
            Logger.LogWarning("Scoutmaster has no PhotonView.");
            yield break;
        }

        // The warp goes to every client so all of them see the Scoutmaster at the same spawn
        // point.
        smView.RPC("WarpPlayerRPC", RpcTarget.All, new object[] { teleportPos, false });
        if (target != null) {
            // A target is only assigned when an opener was found; otherwise the Scoutmaster is
            // spawned and warped with no target.
            sm.SetCurrentTarget(target, S<float>(scoutmasterChaseTime));
            Log(string.Format("Scoutmaster hunting {0} for {1}s (active={2})", target.characterName, S<float>(scoutmasterChaseTime), Scoutmaster.AllScoutmasters.Count));
        }
    }

    private static HashSet<int> SnapshotScoutmasterIds() {
        HashSet<int> ids = new HashSet<int>();
        List<Scoutmaster> all = Scoutmaster.AllScoutmasters;
        if (all == null) return ids;
        for (int i = 0; i < all.Count; i++) {
            if (all[i] != null) ids.Add(all[i].GetInstanceID());
        }
        return ids;
    }

    private static Scoutmaster FindNewScoutmaster(GameObject spawned, HashSet<int> before) {
        if (spawned != null) {
            // A component on the object just instantiated is taken first. The list scan is only a
            // fallback.
            Scoutmaster own = spawned.GetComponent<Scoutmaster>() ?? spawned.GetComponentInChildren<Scoutmaster>(true);
            if (own != null) return own;
        }
        List<Scoutmaster> all = Scoutmaster.AllScoutmasters;
        if (all == null) return null;
        // The list is scanned from its end, returning the first entry missing from the snapshot.
        // With a null snapshot, any non-null entry qualifies.
        for (int i = all.Count - 1; i >= 0; i--) {
            Scoutmaster candidate = all[i];
            if (candidate == null) continue;
            if (before == null || !before.Contains(candidate.GetInstanceID())) return candidate;
        }
        return null;
    }

    internal static Character FindLikelyOpener(Luggage luggage) {
        Character best = null;
        // Only players strictly within 5 units count, and the nearest non-bot wins. With players
        // at 3 and 4.5 units it returns the one at 3; with none inside 5 it returns null.
        float bestDistance = 5f;
        List<Character> all = Character.AllCharacters;
        if (all == null) return null;
        Vector3 luggagePos = luggage.transform.position;
        for (int i = 0; i < all.Count; i++) {
            Character character = all[i];
            if (character == null || character.isBot) continue;
            float distance = Vector3.Distance(character.Center, luggagePos);
            if (distance < bestDistance) {
                bestDistance = distance;
                best = character;
            }
        }
        return best;
    }

    // ----------------------------------------------------------- Trick luggage

    private IEnumerator SpawnTrickLuggage(Luggage opened, Vector3 origin) {
        // Either template alone is enough to continue. The toothy one gives the bag replacement,
        // and the trick one gives the fog fallback.
        GameObject toothyTemplate = FindToothyLuggageTemplate(opened);
        Peak.TrickLuggage trickTemplate = FindTrickLuggageTemplate(opened);
        if (toothyTemplate == null && trickTemplate == null) {
            Logger.LogWarning("TrickLuggage skipped — no toothy trap-chest / TrickLuggage template loaded.");
            yield break;
        }
        if (toothyTemplate != null) {
            Log("TrickLuggage: toothy template '" + toothyTemplate.name + "' (waiting for loot before replace)");
        } else {
            Logger.LogWarning("TrickLuggage: no toothy mesh found — fog only. Original bag will stay.");
        }

        // When replaying a clone sent by a peer the delay is skipped. Locally, the 0.25 s wait
        // lets the bag finish opening before its visual is hidden, as the log above says.
        if (!_applyingRemoteClone) {
            yield return new WaitForSeconds(0.25f);
        }

        // The bag is looked up again by position when the reference is null, including when the
        // bag was destroyed during the wait.
        if (opened == null) opened = FindLuggageNear(origin);
        if (opened == null && toothyTemplate != null) Logger.LogWarning("TrickLuggage: no opened bag nearby — fog only.");

        GameObject clone = null;
        if (toothyTemplate != null && opened != null) {
            HideOpenedLuggageVisual(opened);
            clone = Object.Instantiate(toothyTemplate, opened.transform.position, opened.transform.rotation);
            clone.name = "TrickLuggage_TrappedLuggage";
            clone.SetActive(true);
            GameObject activateOnOpen = FindActivateOnOpen(clone);
            if (activateOnOpen != null) {
                activateOnOpen.SetActive(true);
                Log("TrickLuggage: enabled activateOnOpen '" + activateOnOpen.name + "'");
            }
            NeutralizeClonedLuggage(clone);
            Animator animator = clone.GetComponent<Animator>() ?? clone.GetComponentInChildren<Animator>(true);
            if (animator != null) {
                animator.enabled = true;
                // The open animation is forced to start from time 0 on layer 0, so the toothy
                // clone appears mid-opening like the real bag.
                animator.Play("Luggage_Open", 0, 0f);
                Log("TrickLuggage: playing Luggage_Open on toothy clone.");
            }
            // The clone is parented to the hidden bag with zero local offset, so it follows the
            // bag wherever it moves.
            clone.transform.SetParent(opened.transform, true);
            clone.transform.localPosition = Vector3.zero;
            clone.transform.localRotation = Quaternion.identity;
            Log("TrickLuggage: hid '" + opened.gameObject.name + "' and replaced with '" + clone.name + "' at " + Fmt(opened.transform.position));
        }

        GameObject host = clone;
        // The drowsy behaviour is first looked for on the toothy clone; the fog path below runs
        // only when the clone lacks it.
        Peak.TrickLuggage trick = host != null ? (host.GetComponent<Peak.TrickLuggage>() ?? host.GetComponentInChildren<Peak.TrickLuggage>(true)) : null;

        if (trick == null && trickTemplate != null) {
            // Only the status-field object is cloned when the template has one, which leaves out
            // the luggage mesh.
            GameObject fogSource = trickTemplate.statusField != null ? trickTemplate.statusField.gameObject : trickTemplate.gameObject;
            Vector3 fogPos = origin + Vector3.up * 0.35f;
            host = Object.Instantiate(fogSource, fogPos, Quaternion.identity);
            host.name = "TrickLuggageFog_TrappedLuggage";
            StripPhotonViews(host);
            DisableRunSettingGates(host);
            StripLuggageShell(host);
            host.transform.SetPositionAndRotation(fogPos, Quaternion.identity);
            host.SetActive(true);
            trick = host.GetComponent<Peak.TrickLuggage>() ?? host.GetComponentInChildren<Peak.TrickLuggage>(true);
            if (trick == null) {
                trick = host.AddComponent<Peak.TrickLuggage>();
                // A TrickLuggage added from scratch copies its sounds from the template and takes
                // a timeToDisable of 10 s when the template's is 0.1 or less.
                trick.timeToDisable = trickTemplate.timeToDisable > 0.1f ? trickTemplate.timeToDisable : 10f;
                trick.openSFX = trickTemplate.openSFX;
                trick.loopSFX = trickTemplate.loopSFX;
                trick.statusField = host.GetComponent<StatusField>() ?? host.GetComponentInChildren<StatusField>(true);
            }
            // The fog object is destroyed 2 s after its field should turn off. For example,
            // timeToDisable 10 gives 12 s, and an unset value also falls back to 12 s.
            float lifetime = (trick.timeToDisable > 0.1f ? trick.timeToDisable : 10f) + 2f;
            Object.Destroy(host, lifetime);
            Log(string.Format("TrickLuggage: fog-only clone at {0}, destroy in {1:0.##}s", Fmt(fogPos), lifetime));
        }

        if (trick != null) {
            // The timer restarts at zero so a copied component's elapsed time does not carry over
            // into this field.
            trick.timer = 0f;
            trick.enabled = true;
            if (trick.statusField != null) {
                trick.statusField.enabled = true;
                ResetStatusFields(trick.statusField.gameObject);
            }
            if (trick.openSFX != null) trick.openSFX.Play(opened != null ? opened.transform.position : origin);
            Log(string.Format("TrickLuggage: drowsy field enabled timeToDisable={0:0.##}s", trick.timeToDisable > 0.1f ? trick.timeToDisable : 10f));
        } else {
            Logger.LogWarning("TrickLuggage: toothy visual spawned but no StatusField/TrickLuggage to enable.");
        }

        // Only a locally triggered trap is broadcast. A replayed remote clone is not sent on
        // again, which keeps peers from echoing it back and forth.
        if (!_applyingRemoteClone && opened != null) {
            BroadcastCloneTrap(KindTrickLuggage, opened.transform.position, opened.transform.rotation, 0, 0f, 0f, 0f);
        }
    }

    // ------------------------------------------------------------------ Types

    private struct TrapRoll {
        public TrapChanceConfig Trap;
        public string Name;
        public Action Spawn;

        public TrapRoll(TrapChanceConfig trap, string name, Action spawn) {
            Trap = trap;
            Name = name;
            Spawn = spawn;
        }
    }

    /// <summary>
    /// A position with speed and skip values and an expiry time, held in _pendingEruptionTunes.
    /// </summary>
    private struct EruptionTune {
        public Vector3 Pos;
        public float Speed;
        public float Skip;
        public float Expires;
    }

    /// <summary>
    /// Groups one trap's enable flag and chance config with its config section, prefix and an
    /// all-clients flag.
    /// </summary>
    private struct TrapChanceConfig {
        public ConfigEntry<bool> Enable;
        public ConfigEntry<int> Chance;
        public bool AllClients;
        public string Section;
        public string Prefix;
    }
}

[HarmonyPatch(typeof(LoadingScreenHandler), "LoadSceneProcess")]
public static class LoadingScreenHandler_LoadSceneProcess_Catalog_Patch {
    /// <summary>
    /// Returning false makes Harmony skip the original coroutine, and __result hands the caller the
    /// plugin's replacement instead. For any other scene, or with no plugin instance, the original
    /// runs unchanged.
    /// </summary>
    public static bool Prefix(LoadingScreenHandler __instance, string sceneName, bool networked, bool yieldForCharacterSpawn, float extraYieldTimeOnEnd, ref IEnumerator __result) {
        TrappedLuggagePlugin plugin = TrappedLuggagePlugin.Instance;
        if (plugin == null || !plugin.ShouldInsertCatalogBeforeAirport(sceneName)) return true;
        __result = plugin.CatalogThenAirportProcess(__instance, sceneName, networked, yieldForCharacterSpawn, extraYieldTimeOnEnd);
        return false;
    }
}

[HarmonyPatch(typeof(SceneManager), "LoadScene", new Type[] { typeof(string), typeof(LoadSceneMode) })]
public static class SceneManager_LoadScene_Catalog_Patch {
    // Only single-mode loads are intercepted; additive loads and scenes the plugin does not claim
    // go through SceneManager as usual.
    public static bool Prefix(string sceneName, LoadSceneMode mode) {
        TrappedLuggagePlugin plugin = TrappedLuggagePlugin.Instance;
        if (plugin == null || mode != LoadSceneMode.Single) return true;
        if (!plugin.ShouldInsertCatalogBeforeAirport(sceneName)) return true;
        // Since the prefix returns false, SceneManager does not load the scene here, and loading
        // it is left to the plugin's routine.
        plugin.StartAirportSandwichFromDirectLoad(sceneName);
        return false;
    }
}

[HarmonyPatch(typeof(VenusFlyTrap), "FixedUpdate")]
public static class VenusFlyTrap_FixedUpdate_Local_Patch {
    public static bool Prefix(VenusFlyTrap __instance) {
        // Flytraps with a real network view run the game's own FixedUpdate. Only view-less traps,
        // such as locally cloned ones, take this replacement tick.
        if (__instance == null || (__instance.view != null && __instance.view.ViewID > 0)) return true;
        try {
            if (__instance.onCooldown) __instance._cooldown -= Time.fixedDeltaTime;
            __instance.CheckForLetGo();
            Character target = __instance._targetPlayer;
            // Even with no target the original is still skipped, because it would assume a network
            // view.
            if (target == null) return false;

            if (__instance.trapRoot != null) {
                // The trap head turns toward the target with -forward as its up vector, easing in
                // by fixedDeltaTime*5 per step. At a 0.02 s step that is 10% of the remaining
                // angle.
                Quaternion look = Quaternion.LookRotation(target.Center - __instance.trapRoot.position, -__instance.transform.forward);
                __instance.trapRoot.rotation = Quaternion.Slerp(__instance.trapRoot.rotation, look, Time.fixedDeltaTime * 5f);
            }

            if (__instance.dragToPoint != null && __instance._targetRig != null && target.refs?.movement != null) {
                Vector3 toPoint = __instance.dragToPoint.position - target.Center;
                Vector3 direction = toPoint.normalized;
                // The force curve is sampled on squared horizontal distance only. An offset of (3,
                // 5, 4) gives 9 + 16 = 25, ignoring the height of 5.
                float flatSqrDistance = new Vector3(toPoint.x, 0f, toPoint.z).sqrMagnitude;
                float curve = __instance.forceCurve != null ? __instance.forceCurve.Evaluate(flatSqrDistance) : 1f;
                target.refs.movement.ApplyExtraDrag(__instance.extraDrag, true);
                // The first force vector is scaled to 20% of dragForce and the second uses the
                // full dragForce, both multiplied by the curve value.
                target.AddForceToBodyPart(__instance._targetRig, direction * (__instance.dragForce * 0.2f) * curve, direction * __instance.dragForce * curve);
            }

            // Attack and release only run on the client that controls the grabbed character. The
            // trap lets go once the Web status drops below 0.025.
            if (target.IsLocal) {
                __instance.UpdateAttack();
                if (target.refs?.afflictions != null && target.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Web) < 0.025f) __instance.LetGo();
            }
        } catch (Exception ex) {
            // Failures are logged and the method still returns false, so the original FixedUpdate
            // never runs for a view-less trap.
            Debug.LogWarning("[Trapped Luggage] local flytrap tick failed: " + ex.Message);
        }
        return false;
    }
}
