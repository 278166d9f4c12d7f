/*
 * Finds game objects to use as templates for hazards, traps, items and particle effects. It
 * searches loaded hierarchies and everything in memory for known component types, run-setting
 * tags, spawner prefab fields and name patterns. The Cache methods pass each find to CacheGo under
 * a string key, and CacheHazardProto also records it in _hazardProtos under its run-setting
 * number, keeping the first one stored. Several searches are skipped or cut short once HasProto
 * reports their key. The Find methods return a pick instead, ranking an active scene object above
 * an inactive one, and that above an asset outside any scene, before falling back to name
 * searches.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Peak;
using Peak.Island;
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;

namespace TrappedLuggage
{
    public partial class TrappedLuggagePlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks, IMatchmakingCallbacks
    {
        /// <summary>
        /// Walks every particle system under root, including inactive ones, looking for ghost and
        /// raven effects. Each key is tested against HasProto per particle, so the search stops
        /// feeding a key once it is reported.
        /// </summary>
        private void CacheNamedVfxUnder(GameObject root)
        {
            if (root == null) return;

            ParticleSystem[] particles = root.GetComponentsInChildren<ParticleSystem>(true);

            for (int i = 0; i < particles.Length; i++)
            {
                ParticleSystem particle = particles[i];

                if (particle == null || particle.gameObject == null) continue;

                GameObject go = particle.gameObject;
                string name = go.name ?? "";
                Transform parent = go.transform.parent;
                string parentName = parent != null ? parent.name ?? "" : "";

                if (!HasProto("vfx_ghosts") && IsRealFogGhostName(name, parentName))
                {
                    // If the particle sits under a parent named "ghosts" or "ghosts (…)", the
                    // whole parent group is cached so its sibling emitters come along. Otherwise
                    // only this particle's object is cached.
                    GameObject cacheRoot =
                        (string.Equals(parentName, "ghosts", StringComparison.OrdinalIgnoreCase) ||
                         parentName.StartsWith("ghosts ", StringComparison.OrdinalIgnoreCase)) &&
                        parent != null
                            ? parent.gameObject
                            : go;

                    CacheGo("vfx_ghosts", cacheRoot);
                }

                if (!HasProto("vfx_ravens") &&
                    (name.IndexOf("Raven Particle", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     parentName.IndexOf("Raven Particle", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    // For example, a particle named "Sub" under "Raven Particle" caches the parent
                    // group. A particle named "Raven Particle" under "Birds" caches itself.
                    GameObject cacheRoot = parentName.IndexOf("Raven Particle", StringComparison.OrdinalIgnoreCase) >= 0 && parent != null ? parent.gameObject : go;
                    CacheGo("vfx_ravens", cacheRoot);
                }
            }
        }

        /// <summary>
        /// Looks only at the voiceThiefPrefab field of raven perches under root. It returns at once
        /// if the key is already reported.
        /// </summary>
        private void CachePerchExtras(GameObject root)
        {
            if (HasProto("voicethief") || root == null) return;

            RavenPerch[] perches = root.GetComponentsInChildren<RavenPerch>(true);

            for (int i = 0; i < perches.Length; i++)
            {
                if (perches[i] != null && perches[i].voiceThiefPrefab != null)
                {
                    CacheGo("voicethief", perches[i].voiceThiefPrefab.gameObject);
                    // Returns only once HasProto reports the key. If a CacheGo call leaves it
                    // unset, the loop goes on to try the next perch.
                    if (HasProto("voicethief")) return;
                }
            }
        }

        /// <summary>
        /// Runs the type-based searches first, then the spawner, item, particle and cloud searches.
        /// Some keys, such as voicethief, dynamite and cactusball, are searched by more than one
        /// route, and the later routes can still fill a key the earlier ones left empty.
        /// </summary>
        private void CacheMissingTrapProtos()
        {
            CacheFromAll<Spider>("spider");
            CacheFromAll<VenusFlyTrap>("flytrap");
            CacheFromAll<SpikeTrap>("spiketrap");
            CacheFromAll<SlipperyJellyfish>("jellyfish");
            CacheFromAll<TumbleWeed>("tumbleweed");
            CacheFromAll<RavenPerch>("ravenperch");
            CacheFromAll<VoiceThief>("voicethief");
            CacheFromAll<AntiSphere>("antisphere");
            CacheFromAll<TrickLuggage>("trickluggage");
            CacheFromAll<GhostBall>("ghostball");
            CacheFromAll<MushroomZombie>("zombie");
            CacheFromAll<BeeSwarm>("beeswarm");
            CacheFromAll<Tornado>("tornado");
            CacheFromAll<Scorpion>("scorpion");
            CacheFromAll<Beetle>("beetle");
            CacheFromAll<FrogTongue>("frog");
            CacheFromAll<Dynamite>("dynamite");
            CacheFromAll<Bugfix>("tick");
            CacheFromAll<CactusBall>("cactusball");
            CacheFromAll<Scoutmaster>("scoutmaster");
            CacheFromAll<Condor>("condor");
            CacheEruptionPrefabs();
            CacheKnownSpawnerPrefabs();
            CacheNamedItems();
            CacheNamedVfxGlobal();
            CacheMushroomCloudsByName();
        }

        /// <summary>
        /// Pulls hazard prefabs out of the prefab fields of spawner components found anywhere in
        /// memory, including assets. None of these loops check HasProto, so every match is passed
        /// to CacheGo.
        /// </summary>
        private void CacheKnownSpawnerPrefabs()
        {
            GhostBallSpawner[] ghostSpawners = Resources.FindObjectsOfTypeAll<GhostBallSpawner>();

            for (int i = 0; i < ghostSpawners.Length; i++)
            {
                if (ghostSpawners[i] != null && ghostSpawners[i].ghostBallPrefab != null)
                    CacheGo("ghostball", ghostSpawners[i].ghostBallPrefab.gameObject);
            }

            MushroomZombieSpawner[] zombieSpawners = Resources.FindObjectsOfTypeAll<MushroomZombieSpawner>();

            for (int i = 0; i < zombieSpawners.Length; i++)
            {
                if (zombieSpawners[i] != null && zombieSpawners[i].mushroomZombiePrefab != null)
                    CacheGo("zombie", zombieSpawners[i].mushroomZombiePrefab.gameObject);
            }

            RavenPerch[] perches = Resources.FindObjectsOfTypeAll<RavenPerch>();

            for (int i = 0; i < perches.Length; i++)
            {
                if (perches[i] != null && perches[i].voiceThiefPrefab != null)
                    CacheGo("voicethief", perches[i].voiceThiefPrefab.gameObject);
            }

            Action_RaycastSpawnSomething[] spawnActions = Resources.FindObjectsOfTypeAll<Action_RaycastSpawnSomething>();

            for (int i = 0; i < spawnActions.Length; i++)
            {
                Action_RaycastSpawnSomething action = spawnActions[i];

                if (action == null || action.prefabToSpawn == null) continue;

                // A spawn action counts if its prefab carries AntiSphere on the root or on any
                // child, inactive children included.
                if (action.prefabToSpawn.GetComponent<AntiSphere>() != null ||
                    action.prefabToSpawn.GetComponentInChildren<AntiSphere>(true) != null)
                    CacheGo("antisphere", action.prefabToSpawn);
            }
        }

        /// <summary>
        /// Matches items by case-insensitive substrings of the object name. For example, "Dynamite
        /// Stick" matches "Dynamite" and "CactusBall" matches "Cactus". The whole method is skipped
        /// when all four keys are already reported.
        /// </summary>
        private void CacheNamedItems()
        {
            if (HasProto("mandrake") && HasProto("dynamite") && HasProto("cactusball") && HasProto("toothy"))
                return;

            Item[] items = Resources.FindObjectsOfTypeAll<Item>();

            for (int i = 0; i < items.Length; i++)
            {
                Item item = items[i];

                if (item == null || item.gameObject == null) continue;
                if (IsIgnoredHazardGo(item.gameObject)) continue;

                string itemName = item.gameObject.name ?? "";

                if (!HasProto("mandrake") && itemName.IndexOf("Mandrake", StringComparison.OrdinalIgnoreCase) >= 0)
                    CacheGo("mandrake", item.gameObject);

                if (!HasProto("dynamite") && itemName.IndexOf("Dynamite", StringComparison.OrdinalIgnoreCase) >= 0)
                    CacheGo("dynamite", item.gameObject);

                if (!HasProto("cactusball") && itemName.IndexOf("Cactus", StringComparison.OrdinalIgnoreCase) >= 0)
                    CacheGo("cactusball", item.gameObject);
            }

            // The "toothy" key is judged by LooksLikeToothyLuggage rather than by name. The loop
            // returns as soon as HasProto reports the key.
            Luggage[] luggages = Resources.FindObjectsOfTypeAll<Luggage>();

            for (int i = 0; i < luggages.Length; i++)
            {
                if (HasProto("toothy")) return;
                if (LooksLikeToothyLuggage(luggages[i]))
                    CacheGo("toothy", luggages[i].gameObject);
            }
        }

        /// <summary>
        /// Global version of CacheNamedVfxUnder that scans every particle system in memory. Its
        /// ghost test is narrower: an exact, case-sensitive "ghosts" for the object or parent name,
        /// or a case-insensitive "ghosts " prefix on the object's own name.
        /// </summary>
        private void CacheNamedVfxGlobal()
        {
            if (HasProto("vfx_ghosts") && HasProto("vfx_ravens")) return;

            ParticleSystem[] particles = Resources.FindObjectsOfTypeAll<ParticleSystem>();

            for (int i = 0; i < particles.Length; i++)
            {
                ParticleSystem particle = particles[i];

                if (particle == null || particle.gameObject == null) continue;
                if (IsIgnoredHazardGo(particle.gameObject)) continue;

                GameObject go = particle.gameObject;
                string name = go.name ?? "";
                Transform parent = go.transform.parent;
                string parentName = parent != null ? parent.name ?? "" : "";

                if (!HasProto("vfx_ghosts") &&
                    (name == "ghosts" || parentName == "ghosts" || name.StartsWith("ghosts ", StringComparison.OrdinalIgnoreCase)))
                {
                    // parent is never null here: when the object's own name does not match, the
                    // match came from parentName being "ghosts", which requires a parent.
                    CacheGo("vfx_ghosts", name == "ghosts" || name.StartsWith("ghosts ", StringComparison.OrdinalIgnoreCase) ? go : parent.gameObject);
                }

                if (!HasProto("vfx_ravens") &&
                    (name.IndexOf("Raven Particle", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     parentName.IndexOf("Raven Particle", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    // Caches the particle itself when its own name holds "Raven Particle".
                    // Otherwise the match came from the parent's name, so the parent group is
                    // cached.
                    CacheGo("vfx_ravens", name.IndexOf("Raven Particle", StringComparison.OrdinalIgnoreCase) >= 0 ? go : parent.gameObject);
                }
            }
        }

        /// <summary>
        /// Caches hazards under one root in four passes: objects tagged with a cached run setting,
        /// the props of prop spawners, the eruption prefabs of eruption spawners, and finally the
        /// trap components.
        /// </summary>
        private void CacheHazardsUnder(GameObject root)
        {
            if (root == null) return;

            DisableBasedOnRunSettings[] settings = root.GetComponentsInChildren<DisableBasedOnRunSettings>(true);

            for (int i = 0; i < settings.Length; i++)
            {
                DisableBasedOnRunSettings setting = settings[i];

                if (setting == null || setting.gameObject == null) continue;
                if (IsIgnoredHazardGo(setting.gameObject)) continue;
                if (!IsCachedHazardSetting(setting.disableIfSettingDisabled)) continue;

                // The enum value is passed as its int so it can serve as the _hazardProtos key.
                CacheHazardProto((int)setting.disableIfSettingDisabled, setting.gameObject);
            }

            PropSpawner[] propSpawners = root.GetComponentsInChildren<PropSpawner>(true);

            for (int i = 0; i < propSpawners.Length; i++)
                CachePropSpawner(propSpawners[i]);

            EruptionSpawner[] eruptions = root.GetComponentsInChildren<EruptionSpawner>(true);

            for (int i = 0; i < eruptions.Length; i++)
            {
                EruptionSpawner spawner = eruptions[i];

                if (spawner != null && spawner.eruption != null)
                    CacheEruptionPrefab(spawner.eruption, spawner.gameObject);
            }

            CacheTrapComponentsUnder(root);
        }

        /// <summary>
        /// A prop tagged with a cached run setting, on its root or any child, is stored under that
        /// setting. Untagged props, or props with another setting, fall through to the name-based
        /// guess.
        /// </summary>
        private void CachePropSpawner(PropSpawner spawner)
        {
            if (spawner == null || spawner.props == null) return;

            for (int i = 0; i < spawner.props.Length; i++)
            {
                GameObject prop = spawner.props[i];

                if (prop == null || IsIgnoredHazardGo(prop)) continue;

                DisableBasedOnRunSettings setting = prop.GetComponent<DisableBasedOnRunSettings>() ??
                                                    prop.GetComponentInChildren<DisableBasedOnRunSettings>(true);

                if (setting != null && IsCachedHazardSetting(setting.disableIfSettingDisabled))
                {
                    CacheHazardProto((int)setting.disableIfSettingDisabled, prop);
                    continue;
                }

                TryCacheNamedProp(prop);
            }
        }

        /// <summary>
        /// Linear scan of HazardSettingsToCache. An empty array means no setting is ever cached by
        /// tag.
        /// </summary>
        private static bool IsCachedHazardSetting(RunSettings.SETTINGTYPE setting)
        {
            for (int i = 0; i < HazardSettingsToCache.Length; i++)
            {
                if (HazardSettingsToCache[i] == setting) return true;
            }

            return false;
        }

        /// <summary>
        /// The tests run in order and the first hit wins. For example, a prop named "Flash Geyser"
        /// is stored as a geyser, never as a flash plant. Names matching none of the five
        /// substrings are ignored.
        /// </summary>
        private void TryCacheNamedProp(GameObject prop)
        {
            string name = prop.name ?? "";

            if (name.IndexOf("Geyser", StringComparison.OrdinalIgnoreCase) >= 0)
                CacheHazardProto((int)RunSettings.SETTINGTYPE.EnableGeyser, prop);
            else if (name.IndexOf("Flash", StringComparison.OrdinalIgnoreCase) >= 0)
                CacheHazardProto((int)RunSettings.SETTINGTYPE.EnableFlashPlants, prop);
            else if (name.IndexOf("Urchin", StringComparison.OrdinalIgnoreCase) >= 0)
                CacheHazardProto((int)RunSettings.SETTINGTYPE.EnableUrchin, prop);
            else if (name.IndexOf("Eruption", StringComparison.OrdinalIgnoreCase) >= 0)
                CacheEruptionPrefab(prop, prop);
            else if (name.IndexOf("Condor", StringComparison.OrdinalIgnoreCase) >= 0)
                CacheHazardProto((int)RunSettings.SETTINGTYPE.EndlessCondor, prop);
        }

        /// <summary>
        /// Fallback for flash plants. It takes any AOE whose illegalStatus is "BLIND"
        /// (case-insensitive) or whose object name contains "Flash". The method is skipped if
        /// _hazardProtos already has the flash-plant entry, and it stops once the entry appears.
        /// </summary>
        private void TryCacheFlashFromBlindAoe()
        {
            if (_hazardProtos.ContainsKey((int)RunSettings.SETTINGTYPE.EnableFlashPlants)) return;

            AOE[] aoes = Resources.FindObjectsOfTypeAll<AOE>();

            for (int i = 0; i < aoes.Length; i++)
            {
                AOE aoe = aoes[i];
                if (aoe == null || aoe.gameObject == null) continue;
                if (IsIgnoredHazardGo(aoe.gameObject)) continue;

                string illegalStatus = aoe.illegalStatus ?? "";
                if (!string.Equals(illegalStatus, "BLIND", StringComparison.OrdinalIgnoreCase) &&
                    (aoe.gameObject.name == null ||
                     aoe.gameObject.name.IndexOf("Flash", StringComparison.OrdinalIgnoreCase) < 0))
                    continue;

                CacheHazardProto((int)RunSettings.SETTINGTYPE.EnableFlashPlants, aoe.gameObject);
                if (_hazardProtos.ContainsKey((int)RunSettings.SETTINGTYPE.EnableFlashPlants)) return;
            }
        }

        /// <summary>
        /// Stores the find under its string key through CacheGo, then reads back whatever GetProto
        /// now holds for that key. That object, which may differ from found, becomes the
        /// _hazardProtos entry, but only if no entry exists yet, so the first entry is never
        /// replaced.
        /// </summary>
        private void CacheHazardProto(int key, GameObject found)
        {
            if (found == null) return;

            string protoKey = SettingTypeToKey((RunSettings.SETTINGTYPE)key);
            CacheGo(protoKey, found);

            GameObject cached = GetProto(protoKey);
            if (cached != null && !_hazardProtos.ContainsKey(key))
                _hazardProtos[key] = cached;
        }

        /// <summary>
        /// Picks one object tagged with the given run setting, in this order: an active object in a
        /// biome option, an active object in a map segment, and an active scene object from a
        /// global scan. After those come the first inactive one seen by any of these scans, a
        /// prefab asset, and finally a name lookup. active and inactive are shared by ref, so an
        /// inactive hit from the biome scan outranks later inactive hits.
        /// </summary>
        private static GameObject FindRunSettingProp(RunSettings.SETTINGTYPE setting, string[] nameHints)
        {
            GameObject active = null;
            GameObject inactive = null;
            GameObject prefabAsset = null;

            ScoreHazardFromBiomeSelectors(setting, ref active, ref inactive);
            if (active != null) return active;

            ScoreHazardFromMapHandler(setting, ref active, ref inactive);
            if (active != null) return active;

            DisableBasedOnRunSettings[] settings = Resources.FindObjectsOfTypeAll<DisableBasedOnRunSettings>();

            for (int i = 0; i < settings.Length; i++)
            {
                DisableBasedOnRunSettings ds = settings[i];
                if (ds == null || ds.gameObject == null) continue;
                if (ds.disableIfSettingDisabled != setting) continue;

                GameObject go = ds.gameObject;
                if (IsIgnoredHazardGo(go)) continue;
                // Only the global scan skips objects with hide flags. The biome and segment scans
                // do not check them.
                if (go.hideFlags != HideFlags.None) continue;

                // An object whose scene is not valid is an asset rather than a placed instance. It
                // is kept only as a late fallback.
                if (!go.scene.IsValid())
                {
                    if (prefabAsset == null) prefabAsset = go;
                    continue;
                }

                if (go.activeInHierarchy) return go;
                if (inactive == null) inactive = go;
            }

            if (inactive != null) return inactive;
            if (prefabAsset != null) return prefabAsset;

            return FindNamedSceneObject(nameHints);
        }

        /// <summary>
        /// Returns true for null objects and null names too, so callers can then read go.name
        /// without a null check.
        /// </summary>
        private static bool IsIgnoredHazardGo(GameObject go)
        {
            if (go == null || go.name == null) return true;

            return go.name.Contains("TrappedLuggage") ||
                   go.name.StartsWith("TL_Proto_") ||
                   go.name == "TL_ProtoHolder" ||
                   go.name == "Bot Character";
        }

        /// <summary>
        /// Searches each biome option's parent in turn and stops at the first active match.
        /// FindObjectsByType with FindObjectsInactive.Include finds inactive scene objects but not
        /// assets.
        /// </summary>
        private static void ScoreHazardFromBiomeSelectors(RunSettings.SETTINGTYPE setting,
                                                          ref GameObject active,
                                                          ref GameObject inactive)
        {
            BiomeSelector[] selectors = UnityEngine.Object.FindObjectsByType<BiomeSelector>(
                FindObjectsInactive.Include, FindObjectsSortMode.None);

            for (int s = 0; s < selectors.Length; s++)
            {
                BiomeSelector selector = selectors[s];
                if (selector == null || selector.Biomes == null) continue;

                for (int b = 0; b < selector.Biomes.Count; b++)
                {
                    BiomeSelector.BiomeOption option = selector.Biomes[b];
                    if (option == null || option.biomeParent == null) continue;

                    ScoreHazardsUnder(option.biomeParent.gameObject, setting, ref active, ref inactive);
                    if (active != null) return;
                }
            }
        }

        /// <summary>
        /// Sets active and stops at the first active tagged object. Otherwise inactive keeps the
        /// first inactive match ever seen across all calls that share the reference.
        /// </summary>
        private static void ScoreHazardsUnder(GameObject root,
                                              RunSettings.SETTINGTYPE setting,
                                              ref GameObject active,
                                              ref GameObject inactive)
        {
            if (root == null) return;

            DisableBasedOnRunSettings[] settings = root.GetComponentsInChildren<DisableBasedOnRunSettings>(true);

            for (int i = 0; i < settings.Length; i++)
            {
                DisableBasedOnRunSettings ds = settings[i];
                if (ds == null || ds.gameObject == null) continue;
                if (ds.disableIfSettingDisabled != setting) continue;

                GameObject go = ds.gameObject;
                if (IsIgnoredHazardGo(go)) continue;

                if (go.activeInHierarchy)
                {
                    active = go;
                    return;
                }

                if (inactive == null) inactive = go;
            }
        }

        /// <summary>
        /// MapHandler.Exists is checked before Instance is read. The variant segments are scanned
        /// even when the regular segments already produced an active match, and that call can
        /// replace it with another active object.
        /// </summary>
        private static void ScoreHazardFromMapHandler(RunSettings.SETTINGTYPE setting,
                                                      ref GameObject active,
                                                      ref GameObject inactive)
        {
            if (!MapHandler.Exists) return;
            MapHandler map = MapHandler.Instance;
            if (map == null) return;

            ScoreHazardInSegments(map.segments, setting, ref active, ref inactive);
            ScoreHazardInSegments(map.variantSegments, setting, ref active, ref inactive);
        }

        /// <summary>
        /// Same active/inactive rule as ScoreHazardsUnder, applied per segment parent. A null
        /// array, null segment or missing parent is skipped.
        /// </summary>
        private static void ScoreHazardInSegments(MapHandler.MapSegment[] segs,
                                                  RunSettings.SETTINGTYPE setting,
                                                  ref GameObject active,
                                                  ref GameObject inactive)
        {
            if (segs == null) return;

            for (int s = 0; s < segs.Length; s++)
            {
                MapHandler.MapSegment seg = segs[s];
                if (seg == null || seg._segmentParent == null) continue;

                DisableBasedOnRunSettings[] settings = seg._segmentParent
                    .GetComponentsInChildren<DisableBasedOnRunSettings>(true);

                for (int i = 0; i < settings.Length; i++)
                {
                    DisableBasedOnRunSettings ds = settings[i];
                    if (ds == null || ds.gameObject == null) continue;
                    if (ds.disableIfSettingDisabled != setting) continue;

                    GameObject go = ds.gameObject;
                    if (IsIgnoredHazardGo(go)) continue;

                    if (go.activeInHierarchy)
                    {
                        active = go;
                        return;
                    }

                    if (inactive == null) inactive = go;
                }
            }
        }

        /// <summary>
        /// Tries the run-setting route first with three spellings as name hints, then falls back to
        /// AOE objects that blind or carry "Flash" in their name. Whatever AOE object is picked is
        /// also stored through CacheHazardProto before it is returned.
        /// </summary>
        private GameObject FindFlashPlantTemplate()
        {
            GameObject fromSetting = GetHazardTemplate(
                RunSettings.SETTINGTYPE.EnableFlashPlants,
                new[] { "FlashPlant", "Flash Plant", "Flash_Plant" });
            if (fromSetting != null) return fromSetting;

            AOE[] aoes = Resources.FindObjectsOfTypeAll<AOE>();
            GameObject bestInactive = null;
            GameObject bestPrefabAsset = null;

            for (int i = 0; i < aoes.Length; i++)
            {
                AOE aoe = aoes[i];
                if (aoe == null || aoe.gameObject == null) continue;

                GameObject go = aoe.gameObject;
                if (IsIgnoredHazardGo(go)) continue;
                if (go.hideFlags != HideFlags.None) continue;

                string illegalStatus = aoe.illegalStatus ?? "";
                if (!string.Equals(illegalStatus, "BLIND", StringComparison.OrdinalIgnoreCase) &&
                    go.name.IndexOf("Flash", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                if (!go.scene.IsValid())
                {
                    if (bestPrefabAsset == null) bestPrefabAsset = go;
                    continue;
                }

                if (go.activeInHierarchy)
                {
                    CacheHazardProto((int)RunSettings.SETTINGTYPE.EnableFlashPlants, go);
                    return go;
                }

                if (bestInactive == null) bestInactive = go;
            }

            // With no active match, an inactive scene object beats a prefab asset. If neither
            // exists, null is returned and nothing is cached.
            GameObject pick = bestInactive ?? bestPrefabAsset;

            if (pick != null)
                CacheHazardProto((int)RunSettings.SETTINGTYPE.EnableFlashPlants, pick);

            return pick;
        }

        /// <summary>
        /// Prefers a spawner whose PhotonView has a positive ViewID. Because networked is
        /// overwritten on every such match, the last one in the array wins, while fallback keeps
        /// the first spawner without a usable view.
        /// </summary>
        private static EruptionSpawner FindEruptionSpawner()
        {
            EruptionSpawner[] spawners = Resources.FindObjectsOfTypeAll<EruptionSpawner>();
            EruptionSpawner networked = null;
            EruptionSpawner fallback = null;

            for (int i = 0; i < spawners.Length; i++)
            {
                EruptionSpawner s = spawners[i];
                if (s == null || s.eruption == null) continue;

                PhotonView pv = s.photonView != null ? s.photonView : s.GetComponent<PhotonView>();
                if (pv != null && pv.ViewID > 0) networked = s;
                else if (fallback == null) fallback = s;
            }

            return networked != null ? networked : fallback;
        }

        /// <summary>
        /// The names are tried in priority order. A match is either the exact name or the name plus
        /// a space, so "FlashPlant (2)" matches "FlashPlant" but "FlashPlants" does not. For each
        /// name, an active object is returned at once, and an inactive one is returned before the
        /// next name is tried. Assets are excluded by the scene check.
        /// </summary>
        private static GameObject FindNamedSceneObject(string[] names)
        {
            Transform[] transforms = Resources.FindObjectsOfTypeAll<Transform>();

            for (int i = 0; i < names.Length; i++)
            {
                string want = names[i];
                if (string.IsNullOrEmpty(want)) continue;

                GameObject bestInactive = null;

                for (int j = 0; j < transforms.Length; j++)
                {
                    Transform t = transforms[j];
                    if (t == null) continue;

                    GameObject go = t.gameObject;
                    if (go == null || !go.scene.IsValid()) continue;
                    if (go.hideFlags != HideFlags.None) continue;
                    if (go.name != null && go.name.Contains("TrappedLuggage")) continue;

                    if (go.name != want && (go.name == null || !go.name.StartsWith(want + " ")))
                        continue;

                    if (go.activeInHierarchy) return go;
                    if (bestInactive == null) bestInactive = go;
                }

                if (bestInactive != null) return bestInactive;
            }

            return null;
        }

        private static void PlayAllParticles(GameObject go, bool pinToSpawnPos)
        {
            ParticleSystem[] arr = go.GetComponentsInChildren<ParticleSystem>(true);

            for (int i = 0; i < arr.Length; i++)
            {
                ParticleSystem ps = arr[i];
                if (ps == null) continue;

                // Pinning keeps the emitted particles moving with the object and pulls the
                // emission shape onto it. The shape is centred, scaled to 0.45, and any radius
                // over 0.6 is cut to 0.45. For example, a radius of 2 becomes 0.45, while 0.5
                // stays.
                if (pinToSpawnPos)
                {
                    ParticleSystem.MainModule main = ps.main;
                    main.simulationSpace = ParticleSystemSimulationSpace.Local;

                    ParticleSystem.ShapeModule shape = ps.shape;
                    shape.position = Vector3.zero;
                    shape.scale = Vector3.one * 0.45f;
                    if (shape.radius > 0.6f) shape.radius = 0.45f;
                }

                ParticleSystem.EmissionModule emission = ps.emission;
                emission.enabled = true;
                // Clear before Play restarts each system from an empty state, rather than
                // continuing from particles already alive.
                ps.Clear(true);
                ps.Play(true);
            }
        }

        /// <summary>
        /// Resolves only a prefab name, and does so once, since a non-empty
        /// _resolvedAntiSpherePrefab ends the method. The prefab of a spawn action carrying
        /// AntiSphere is preferred over any loose AntiSphere template.
        /// </summary>
        private void ResolveAntiSpherePrefab()
        {
            if (!string.IsNullOrEmpty(_resolvedAntiSpherePrefab)) return;

            Action_RaycastSpawnSomething[] actions = Resources.FindObjectsOfTypeAll<Action_RaycastSpawnSomething>();

            for (int i = 0; i < actions.Length; i++)
            {
                Action_RaycastSpawnSomething a = actions[i];
                if (a == null || a.prefabToSpawn == null) continue;

                if (a.prefabToSpawn.GetComponent<AntiSphere>() != null ||
                    a.prefabToSpawn.GetComponentInChildren<AntiSphere>(true) != null)
                {
                    _resolvedAntiSpherePrefab = a.prefabToSpawn.name;
                    Log($"Resolved AntiSphere prefab '{_resolvedAntiSpherePrefab}' from antizooka action.");
                    return;
                }
            }

            AntiSphere template = FindAntiSphereTemplate();
            if (template != null)
                _resolvedAntiSpherePrefab = template.gameObject.name;
        }

        /// <summary>
        /// Returns the first AntiSphere outside any scene, which is an asset, as soon as it is
        /// seen. Otherwise it returns the first scene instance, skipping names containing
        /// "TrappedLuggage". Returns null if there are none.
        /// </summary>
        private static AntiSphere FindAntiSphereTemplate()
        {
            AntiSphere[] allSpheres = Resources.FindObjectsOfTypeAll<AntiSphere>();
            AntiSphere fallback = null;

            for (int i = 0; i < allSpheres.Length; i++)
            {
                AntiSphere s = allSpheres[i];
                if (s == null || s.gameObject == null) continue;

                if (s.gameObject.name != null && s.gameObject.name.Contains("TrappedLuggage")) continue;

                if (!s.gameObject.scene.IsValid()) return s;
                if (fallback == null) fallback = s;
            }

            return fallback;
        }
    }
}
