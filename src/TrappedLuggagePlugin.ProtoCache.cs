/*
 * Builds a store of inactive, persistent copies of hazard objects found in the loaded scenes, so
 * they can be spawned later by string key or by run setting.
 * CacheAllHazardTemplatesFromLoadedBiomes runs the scrape over biome selectors, map segments,
 * every Biome, eruption spawners, run-setting gates and prop spawners. Found objects go through
 * CacheGo, which clones them under a hidden holder, detaches the clone and stores it in
 * _trapProtos. The first clone stored for a key is kept; later finds for that key are ignored
 * unless the stored clone has been destroyed. GetHazardTemplate reads _trapProtos, then
 * _hazardProtos, and searches the scene only when both miss.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using BepInEx;
using Peak;
using Peak.Island;
using Photon.Pun.UtilityScripts;
using TMPro;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;
using Random = UnityEngine.Random;

namespace TrappedLuggage
{
    public partial class TrappedLuggagePlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks, IMatchmakingCallbacks
    {
        /// <summary>
        /// Three lookups in order: the string-key store via SettingTypeToKey, then the int-keyed
        /// _hazardProtos, then a scene search with nameHints. Returns null only when all three
        /// fail.
        /// </summary>
        private GameObject GetHazardTemplate(RunSettings.SETTINGTYPE setting, string[] nameHints)
        {
            string key = SettingTypeToKey(setting);
            GameObject fromDict = GetProto(key);
            if (fromDict != null) { Log("Hazard " + setting + ": using cached proto '" + fromDict.name + "'"); return fromDict; }

            int settingKey = (int)setting;
            if (_hazardProtos.TryGetValue(settingKey, out var cached) && cached != null)
            { Log("Hazard " + setting + ": using cached proto '" + cached.name + "'"); return cached; }

            // After caching, the entry CacheHazardProto stored is preferred. The object found in
            // the scene is returned only when nothing was stored for this setting.
            GameObject found = FindRunSettingProp(setting, nameHints);
            if (found == null) return null;
            CacheHazardProto(settingKey, found);
            if (_hazardProtos.TryGetValue(settingKey, out var cachedFound) && cachedFound != null)
                return cachedFound;
            return found;
        }

        internal void CacheAllHazardTemplatesFromLoadedBiomes(string reason)
        {
            // The earlier count is kept only to show how many settings this pass added in the
            // summary log.
            int settingsBefore = _hazardProtos.Count;
            int parents = 0, destroyedParents = 0;

            CacheWilIslandMapScenes();
            List<BiomeSelector> selectors = CollectBiomeSelectors();
            for (int si = 0; si < selectors.Count; si++)
            {
                BiomeSelector selector = selectors[si];
                if (selector == null || selector.Biomes == null) continue;
                Log("BiomeSelector[" + si + "] '" + selector.gameObject.name + "' options=" + selector.Biomes.Count +
                    " active=" + selector.gameObject.activeInHierarchy);
                for (int i = 0; i < selector.Biomes.Count; i++)
                {
                    BiomeSelector.BiomeOption opt = selector.Biomes[i];
                    // Unity's overloaded null check also treats destroyed objects as null, so
                    // options whose biome parent was unloaded are counted as skipped.
                    if (opt == null || opt.biomeParent == null) { destroyedParents++; Log("  option[" + i + "] SKIPPED (biomeParent null/destroyed)"); continue; }
                    GameObject bioGo = opt.biomeParent.gameObject;
                    if (bioGo == null) { destroyedParents++; Log("  option[" + i + "] SKIPPED (gameObject destroyed)"); continue; }
                    parents++;
                    Log("  option[" + i + "] " + opt.biomeParent.biomeType + " active=" + bioGo.activeSelf + " hierarchy=" + bioGo.activeInHierarchy + " '" + bioGo.name + "'");
                    CacheHazardsUnder(bioGo);
                }
            }

            // Biomes are reached through selectors, map segments and a global Biome search, so the
            // same hierarchy may be scanned more than once. This is harmless because CacheGo
            // refuses keys that are already stored.
            CacheBiomesFromMapHandler();
            CacheEveryBiomeObject();
            CacheEruptionPrefabs();

            // Objects gated by a run setting are cached under that setting's int value, but only
            // for settings IsCachedHazardSetting accepts.
            var gates = Resources.FindObjectsOfTypeAll<DisableBasedOnRunSettings>();
            for (int i = 0; i < gates.Length; i++)
            {
                DisableBasedOnRunSettings dbrs = gates[i];
                if (dbrs == null || dbrs.gameObject == null) continue;
                if (IsIgnoredHazardGo(dbrs.gameObject)) continue;
                if (!IsCachedHazardSetting(dbrs.disableIfSettingDisabled)) continue;
                CacheHazardProto((int)dbrs.disableIfSettingDisabled, dbrs.gameObject);
            }
            var spawners = Resources.FindObjectsOfTypeAll<PropSpawner>();
            for (int i = 0; i < spawners.Length; i++) CachePropSpawner(spawners[i]);

            TryCacheFlashFromBlindAoe();

            // Runs after every scene scrape, so it only sees whatever keys the earlier sources
            // left unfilled.
            CacheMissingTrapProtos();

            Log("Hazard proto scrape (" + reason + "): settings=" + _hazardProtos.Count + " (was " + settingsBefore +
                "), trapProtos=" + _trapProtos.Count + " [" + string.Join(",", new List<string>(_trapProtos.Keys)) +
                "], biomeParents=" + parents + ", skippedNull=" + destroyedParents +
                ", eruption=" + (_eruptionProto != null ? _eruptionProto.name : "none"));
        }

        /// <summary>
        /// Selectors under LevelGeneration come first in the list. The global search then adds
        /// inactive or unlisted selectors. Instance IDs keep a selector from being listed twice.
        /// </summary>
        private static List<BiomeSelector> CollectBiomeSelectors()
        {
            List<BiomeSelector> list = new List<BiomeSelector>();
            HashSet<int> seen = new HashSet<int>();

            // With no LevelGeneration in the scene, the list comes only from the global search.
            LevelGeneration lg = UnityEngine.Object.FindFirstObjectByType<LevelGeneration>();
            if (lg != null)
            {
                BiomeSelector[] children = lg.GetComponentsInChildren<BiomeSelector>(true);
                for (int i = 0; i < children.Length; i++) AddSelector(list, seen, children[i]);
            }

            var all = Resources.FindObjectsOfTypeAll<BiomeSelector>();
            for (int i = 0; i < all.Length; i++) AddSelector(list, seen, all[i]);
            return list;
        }

        private static void AddSelector(List<BiomeSelector> list, HashSet<int> seen, BiomeSelector selector)
        {
            if (selector == null) return;
            int id = selector.GetInstanceID();
            // HashSet.Add returns false for an ID already seen, so the first occurrence keeps its
            // place in the list.
            if (!seen.Add(id)) return;
            list.Add(selector);
        }

        private void CacheBiomesFromMapHandler()
        {
            // Exists is checked before Instance is read, and a null Instance is also tolerated.
            if (!MapHandler.Exists) return;
            MapHandler mh = MapHandler.Instance;
            if (mh == null) return;
            CacheSegmentArray(mh.segments, "segment");
            CacheSegmentArray(mh.variantSegments, "variantSegment");
        }

        /// <summary>
        /// Both the normal and the variant segment arrays are scanned. A segment with a missing
        /// parent is logged and skipped instead of ending the loop.
        /// </summary>
        private void CacheSegmentArray(MapHandler.MapSegment[] segs, string label)
        {
            if (segs == null) return;
            for (int i = 0; i < segs.Length; i++)
            {
                MapHandler.MapSegment s = segs[i];
                if (s == null) continue;
                GameObject parent = s._segmentParent;
                if (parent == null) { Log("MapHandler." + label + "[" + i + "] biome=" + s._biome + " parent=NULL"); continue; }
                Log("MapHandler." + label + "[" + i + "] biome=" + s._biome + " active=" + parent.activeSelf + " '" + parent.name + "'");
                CacheHazardsUnder(parent);
            }
        }

        private void CacheEveryBiomeObject()
        {
            Biome[] biomes = Resources.FindObjectsOfTypeAll<Biome>();
            int cached = 0;
            for (int i = 0; i < biomes.Length; i++)
            {
                Biome b = biomes[i];
                if (b == null || b.gameObject == null) continue;
                // Only biomes that pass the ignore filter are counted and scanned.
                if (IsIgnoredHazardGo(b.gameObject)) continue;
                cached++;
                CacheHazardsUnder(b.gameObject);
            }
            Log("FindObjectsOfTypeAll<Biome>: " + cached);
        }

        /// <summary>
        /// Stops at the first spawner whose prefab yields a stored proto. Name-based searching is
        /// used only when no spawner gives one.
        /// </summary>
        private void CacheEruptionPrefabs()
        {
            if (_eruptionProto != null) return;
            EruptionSpawner[] spawners = Resources.FindObjectsOfTypeAll<EruptionSpawner>();
            int total = spawners != null ? spawners.Length : 0;
            int withPrefab = 0;
            for (int i = 0; i < total; i++)
            {
                EruptionSpawner sp = spawners[i];
                if (sp == null || sp.eruption == null) continue;
                if (IsIgnoredHazardGo(sp.eruption) && sp.eruption != _eruptionProto) continue;
                withPrefab++;
                CacheEruptionPrefab(sp.eruption, sp.gameObject);
                if (_eruptionProto != null) break;
            }
            Log("Eruption scrape: spawners=" + total + " withPrefab=" + withPrefab + " proto=" +
                (_eruptionProto != null ? _eruptionProto.name : "none"));
            if (_eruptionProto == null) CacheEruptionByName();
        }

        /// <summary>
        /// Fallback chain: Resources.Load by a fixed list of names, then particle systems, then
        /// mesh renderers. It returns as soon as _eruptionProto is set and logs a warning if all
        /// three stages fail.
        /// </summary>
        private void CacheEruptionByName()
        {
            string[] names = {
                "Eruption", "VolcanoEruption", "LavaEruption", "CalderaEruption",
                "EruptionVFX", "Volcano_Eruption"
            };
            for (int i = 0; i < names.Length; i++)
            {
                // A failing load is logged and the next name is tried, so one bad name does not
                // stop the search.
                try
                {
                    GameObject live = Resources.Load<GameObject>(names[i]);
                    if (live == null) continue;
                    CacheEruptionPrefab(live, live);
                    if (_eruptionProto != null)
                    {
                        Log("Eruption proto from Resources.Load('" + names[i] + "')");
                        return;
                    }
                }
                catch (Exception e) { Log("Resources.Load(" + names[i] + ") failed: " + e.Message); }
            }

            // Counts particle objects whose own name or parent name contains "Eruption", ignoring
            // case. The count is reported in the final warning.
            int particleHits = 0;
            ParticleSystem[] systems = Resources.FindObjectsOfTypeAll<ParticleSystem>();
            for (int i = 0; i < systems.Length; i++)
            {
                ParticleSystem ps = systems[i];
                if (ps == null || ps.gameObject == null) continue;
                GameObject go = ps.gameObject;
                if (IsIgnoredHazardGo(go)) continue;
                string pn = go.name ?? "";
                Transform par = go.transform.parent; string parentName = par != null ? (par.name ?? "") : "";
                if (pn.IndexOf("Eruption", StringComparison.OrdinalIgnoreCase) < 0 &&
                    parentName.IndexOf("Eruption", StringComparison.OrdinalIgnoreCase) < 0) continue;
                particleHits++;
                // When the parent carries the name, the parent is cloned so the whole effect group
                // is kept. For example, a particle "Smoke" under "EruptionFX" caches "EruptionFX",
                // while "EruptionSmoke" under "Root" caches itself.
                GameObject chosen = (parentName.IndexOf("Eruption", StringComparison.OrdinalIgnoreCase) >= 0)
                    ? par.gameObject : go;
                CacheEruptionPrefab(chosen, chosen);
                if (_eruptionProto != null)
                {
                    Log("Eruption proto from named object '" + chosen.name + "' (particle hits=" + particleHits + ")");
                    return;
                }
            }

            // Last resort: any mesh object whose own name contains "Eruption".
            MeshRenderer[] meshes = Resources.FindObjectsOfTypeAll<MeshRenderer>();
            for (int i = 0; i < meshes.Length; i++)
            {
                MeshRenderer mr = meshes[i];
                if (mr == null || mr.gameObject == null) continue;
                GameObject go = mr.gameObject;
                if (IsIgnoredHazardGo(go)) continue;
                string gn = go.name ?? "";
                if (gn.IndexOf("Eruption", StringComparison.OrdinalIgnoreCase) < 0) continue;
                CacheEruptionPrefab(go, go);
                if (_eruptionProto != null) { Log("Eruption proto from mesh '" + go.name + "'"); return; }
            }

            Logger.LogWarning("Eruption proto still missing after name search (particleHits=" + particleHits + ").");
        }

        /// <summary>
        /// If "eruption" is already stored, CacheGo does nothing and _eruptionProto picks up the
        /// existing clone. Otherwise it gets the new one, or stays null when the object is ignored
        /// or cloning fails.
        /// </summary>
        internal void CacheEruptionPrefab(GameObject eruption, GameObject source)
        {
            if (eruption == null) return;
            CacheGo("eruption", eruption);
            if (_eruptionProto == null) _eruptionProto = GetProto("eruption");
        }

        /// <summary>
        /// An entry holding a destroyed object counts as missing, so CacheGo may store a new clone
        /// under that key. Null or empty keys are never present.
        /// </summary>
        private bool HasProto(string key) { return !string.IsNullOrEmpty(key) && _trapProtos.TryGetValue(key, out var v) && v != null; }
        private GameObject GetProto(string key) { return HasProto(key) ? _trapProtos[key] : null; }

        /// <summary>
        /// Maps a setting's integer value to the same string keys used by the type-based caching,
        /// so GetHazardTemplate can reuse a proto cached by component type. Unlisted values get a
        /// generated key; for example, 1234 becomes "setting_1234".
        /// </summary>
        private static string SettingTypeToKey(RunSettings.SETTINGTYPE setting)
        {
            switch ((int)setting)
            {
                case 2000: return "geyser";
                case 1950: return "flashplant";
                case 1100: return "urchin";
                case 3300: return "flytrap";
                case 1600: return "spider";
                case 3500: return "spiketrap";
                case 1000: return "jellyfish";
                case 1200: return "exploshroom";
                case 1700: return "poisonshroom";
                case 2175: return "tumbleweed";
                case 2200: return "thorns";
                case 2600: return "mandrake";
                case 3100: return "ravenperch";
                case 3200: return "ghostball";
                case 2750: return "condor";
                default: return "setting_" + (int)setting;
            }
        }

        /// <summary>
        /// The keys match those passed to CacheFirstChild in CacheTrapComponentsUnder. Any other
        /// type falls back to its lowercased name, so EruptionSpawner yields "eruptionspawner".
        /// </summary>
        private static string ProtoKeyFor(Type t)
        {
            if (t == typeof(Spider)) return "spider";
            if (t == typeof(VenusFlyTrap)) return "flytrap";
            if (t == typeof(SpikeTrap)) return "spiketrap";
            if (t == typeof(SlipperyJellyfish)) return "jellyfish";
            if (t == typeof(TumbleWeed)) return "tumbleweed";
            if (t == typeof(RavenPerch)) return "ravenperch";
            if (t == typeof(VoiceThief)) return "voicethief";
            if (t == typeof(AntiSphere)) return "antisphere";
            if (t == typeof(TrickLuggage)) return "trickluggage";
            if (t == typeof(GhostBall)) return "ghostball";
            if (t == typeof(MushroomZombie)) return "zombie";
            if (t == typeof(BeeSwarm)) return "beeswarm";
            if (t == typeof(Tornado)) return "tornado";
            if (t == typeof(Scorpion)) return "scorpion";
            if (t == typeof(Beetle)) return "beetle";
            if (t == typeof(FrogTongue)) return "frog";
            if (t == typeof(Dynamite)) return "dynamite";
            if (t == typeof(Bugfix)) return "tick";
            if (t == typeof(CactusBall)) return "cactusball";
            if (t == typeof(Scoutmaster)) return "scoutmaster";
            if (t == typeof(Condor)) return "condor";
            return t.Name.ToLowerInvariant();
        }

        /// <summary>
        /// "ghost" is tested before "Raven", both ignoring case, so "Raven Ghost" maps to
        /// "vfx_ghosts". Other names are lowercased with spaces made underscores: "Fire Pit" gives
        /// "vfx_fire_pit", and null gives "vfx_unknown".
        /// </summary>
        private static string VfxProtoKey(string name)
        {
            if (name != null && name.IndexOf("ghost", StringComparison.OrdinalIgnoreCase) >= 0) return "vfx_ghosts";
            if (name != null && name.IndexOf("Raven", StringComparison.OrdinalIgnoreCase) >= 0) return "vfx_ravens";
            return "vfx_" + (name ?? "unknown").Replace(" ", "_").ToLowerInvariant();
        }

        /// <summary>
        /// Rejects the name pair if either name contains "Flame". Otherwise the object or its
        /// parent must be exactly "ghosts" or start with "ghosts " (any case). So "Ghosts (1)"
        /// matches, while "Ghostship" does not.
        /// </summary>
        private static bool IsRealFogGhostName(string n, string pn)
        {
            if (LooksLikeFlameVfx(n) || LooksLikeFlameVfx(pn)) return false;
            return string.Equals(n, "ghosts", StringComparison.OrdinalIgnoreCase) ||
                   (n != null && n.StartsWith("ghosts ", StringComparison.OrdinalIgnoreCase)) ||
                   string.Equals(pn, "ghosts", StringComparison.OrdinalIgnoreCase) ||
                   (pn != null && pn.StartsWith("ghosts ", StringComparison.OrdinalIgnoreCase));
        }

        private static bool LooksLikeFlameVfx(string n)
        {
            return !string.IsNullOrEmpty(n) && n.IndexOf("Flame", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The holder is inactive and survives scene loads. Clones made under it start inactive, so
        /// Unity does not run their Awake or OnEnable at instantiation.
        /// </summary>
        private GameObject GetProtoHolder()
        {
            if (_protoHolder == null)
            {
                _protoHolder = new GameObject("TL_ProtoHolder");
                _protoHolder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_protoHolder);
            }
            return _protoHolder;
        }

        private void CacheGo(string key, GameObject found)
        {
            // The first clone for a key wins. Ignored objects are never cloned.
            if (string.IsNullOrEmpty(key) || found == null || HasProto(key)) return;
            if (IsIgnoredHazardGo(found)) return;
            try
            {
                GameObject copy = Instantiate(found, GetProtoHolder().transform);
                copy.name = "TL_Proto_" + key;
                // The clone is set inactive while still under the holder. Once detached, its own
                // inactive state keeps it from running.
                copy.SetActive(false);
                StripPhotonViews(copy);
                DisableRunSettingGates(copy);
                // DontDestroyOnLoad acts only on root objects, so the clone is detached first.
                // Passing true keeps its world position.
                copy.transform.SetParent(null, true);
                UnityEngine.Object.DontDestroyOnLoad(copy);
                copy.SetActive(false);
                _trapProtos[key] = copy;
                Log("Proto cached '" + found.name + "' -> '" + copy.name + "'");
                // Cloud caching reenters CacheGo with a "_cloud" key. That call returns at once in
                // CacheMushroomCloudFromPlant because only the two plant keys are handled there.
                CacheMushroomCloudFromPlant(key, found, copy);
            }
            catch (Exception e) { Logger.LogWarning("Proto cache failed for '" + key + "': " + e.Message); }
        }

        /// <summary>
        /// Applies only to the two mushroom keys. It looks for the cloud a plant spawns, caches it
        /// under "&lt;plant&gt;_cloud", then links that cloud into the plant proto.
        /// </summary>
        private void CacheMushroomCloudFromPlant(string plantKey, GameObject source, GameObject proto)
        {
            if (plantKey != "poisonshroom" && plantKey != "exploshroom") return;
            string cloudKey = plantKey + "_cloud";

            if (source != null)
            {
                SpawnGameObject[] spawns = source.GetComponentsInChildren<SpawnGameObject>(true);
                for (int i = 0; i < spawns.Length; i++)
                {
                    GameObject to = spawns[i] != null ? spawns[i].toSpawn : null;
                    // References back to the plant itself or its clone are skipped, so the plant
                    // is never cached as its own cloud.
                    if (to == null || to == source || to == proto) continue;
                    CacheGo(cloudKey, to);
                    if (HasProto(cloudKey)) break;
                }
                // When no spawn target gives a cloud, a StatusField in a child object of the plant
                // is used instead.
                if (!HasProto(cloudKey))
                {
                    StatusField[] fields = source.GetComponentsInChildren<StatusField>(true);
                    for (int i = 0; i < fields.Length; i++)
                    {
                        if (fields[i] == null || fields[i].gameObject == null || fields[i].gameObject == source) continue;
                        CacheGo(cloudKey, fields[i].gameObject);
                        if (HasProto(cloudKey)) break;
                    }
                }
            }

            GameObject cloudProto = GetProto(cloudKey);
            // Only SpawnGameObject components whose target is empty are pointed at the cached
            // cloud; existing targets are left as they are. With no cloud or no plant proto,
            // nothing is linked.
            if (cloudProto == null || proto == null) return;
            SpawnGameObject[] protoSpawns = proto.GetComponentsInChildren<SpawnGameObject>(true);
            for (int i = 0; i < protoSpawns.Length; i++)
                if (protoSpawns[i] != null && protoSpawns[i].toSpawn == null)
                    protoSpawns[i].toSpawn = cloudProto;
        }

        private void CacheMushroomCloudsByName()
        {
            // Global search used when a cloud key is still empty. Each key is filled by the first
            // match found.
            if (HasProto("poisonshroom_cloud") && HasProto("exploshroom_cloud")) return;

            SpawnGameObject[] spawns = Resources.FindObjectsOfTypeAll<SpawnGameObject>();
            for (int i = 0; i < spawns.Length; i++)
            {
                SpawnGameObject sp = spawns[i];
                if (sp == null || sp.toSpawn == null || sp.gameObject == null) continue;
                if (IsIgnoredHazardGo(sp.gameObject)) continue;
                string plantName = sp.gameObject.name ?? "";
                // "SporeMushroomExplo" is tested first because "SporeMushroom" is a substring of
                // it. "SporeMushroomExplo_2" therefore goes to the explo cloud, "SporeMushroom_A"
                // to the poison cloud, and an explo name never reaches the poison branch.
                if (!HasProto("exploshroom_cloud") && plantName.IndexOf("SporeMushroomExplo", StringComparison.OrdinalIgnoreCase) >= 0)
                    CacheGo("exploshroom_cloud", sp.toSpawn);
                else if (!HasProto("poisonshroom_cloud") && plantName.IndexOf("SporeMushroom", StringComparison.OrdinalIgnoreCase) >= 0 &&
                         plantName.IndexOf("Explo", StringComparison.OrdinalIgnoreCase) < 0)
                    CacheGo("poisonshroom_cloud", sp.toSpawn);
            }
            if (HasProto("poisonshroom_cloud") && HasProto("exploshroom_cloud")) return;

            StatusField[] fields = Resources.FindObjectsOfTypeAll<StatusField>();
            for (int i = 0; i < fields.Length; i++)
            {
                if (fields[i] == null || fields[i].gameObject == null) continue;
                GameObject go = fields[i].gameObject;
                // Objects with any hideFlags are skipped, as are the mushroom plants themselves.
                if (IsIgnoredHazardGo(go) || go.hideFlags != HideFlags.None) continue;
                string n = go.name ?? "";
                if (n.IndexOf("SporeMushroom", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                bool isCloud = n.IndexOf("SporeCloud", StringComparison.OrdinalIgnoreCase) >= 0 ||
                               n.IndexOf("PoisonCloud", StringComparison.OrdinalIgnoreCase) >= 0 ||
                               n.IndexOf("Spore_Cloud", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!isCloud) continue;
                // A cloud found by name alone is stored only as the poison cloud.
                if (!HasProto("poisonshroom_cloud")) CacheGo("poisonshroom_cloud", go);
            }

            // A null source skips the search step. Only the linking of each cached cloud into its
            // plant proto runs.
            CacheMushroomCloudFromPlant("poisonshroom", null, GetProto("poisonshroom"));
            CacheMushroomCloudFromPlant("exploshroom", null, GetProto("exploshroom"));
        }

        /// <summary>
        /// Caches the first component of type T under root, searching inactive children as well.
        /// Ignored objects are skipped, and it returns once the key is stored.
        /// </summary>
        private void CacheFirstChild<T>(GameObject root, string key) where T : Component
        {
            if (HasProto(key) || root == null) return;
            T[] items = root.GetComponentsInChildren<T>(true);
            for (int i = 0; i < items.Length; i++)
            {
                if (items[i] == null || items[i].gameObject == null) continue;
                if (IsIgnoredHazardGo(items[i].gameObject)) continue;
                CacheGo(key, items[i].gameObject);
                if (HasProto(key)) return;
            }
        }

        /// <summary>
        /// Preference order: an active object in a scene; else the first inactive scene object;
        /// else the first object outside any valid scene. Objects with hideFlags are never chosen.
        /// </summary>
        private void CacheFromAll<T>(string key) where T : Component
        {
            if (HasProto(key)) return;
            T[] items = Resources.FindObjectsOfTypeAll<T>();
            GameObject fallback = null, scene = null;
            for (int i = 0; i < items.Length; i++)
            {
                T x = items[i];
                if (x == null || x.gameObject == null) continue;
                if (IsIgnoredHazardGo(x.gameObject)) continue;
                if (x.gameObject.hideFlags != HideFlags.None) continue;
                // An object whose scene is not valid is kept only as the last fallback.
                if (!x.gameObject.scene.IsValid()) { if (fallback == null) fallback = x.gameObject; continue; }
                if (x.gameObject.activeInHierarchy) { CacheGo(key, x.gameObject); if (HasProto(key)) return; }
                if (scene == null) scene = x.gameObject;
            }
            // Reached when no active candidate was stored. CacheGo ignores a null argument when
            // there are no candidates at all.
            CacheGo(key, scene != null ? scene : fallback);
        }

        private void CacheTrapComponentsUnder(GameObject root)
        {
            if (root == null) return;
            CacheFirstChild<Spider>(root, "spider");
            CacheFirstChild<VenusFlyTrap>(root, "flytrap");
            CacheFirstChild<SpikeTrap>(root, "spiketrap");
            CacheFirstChild<SlipperyJellyfish>(root, "jellyfish");
            CacheFirstChild<TumbleWeed>(root, "tumbleweed");
            CacheFirstChild<RavenPerch>(root, "ravenperch");
            CacheFirstChild<VoiceThief>(root, "voicethief");
            CacheFirstChild<AntiSphere>(root, "antisphere");
            CacheFirstChild<TrickLuggage>(root, "trickluggage");
            CacheFirstChild<GhostBall>(root, "ghostball");
            CacheFirstChild<MushroomZombie>(root, "zombie");
            CacheFirstChild<BeeSwarm>(root, "beeswarm");
            CacheFirstChild<Tornado>(root, "tornado");
            CacheFirstChild<Scorpion>(root, "scorpion");
            CacheFirstChild<Beetle>(root, "beetle");
            CacheFirstChild<FrogTongue>(root, "frog");
            CacheFirstChild<Dynamite>(root, "dynamite");
            CacheFirstChild<Bugfix>(root, "tick");
            CacheFirstChild<CactusBall>(root, "cactusball");
            CacheFirstChild<Scoutmaster>(root, "scoutmaster");
            CacheFirstChild<Condor>(root, "condor");
            CacheFirstChild<EruptionSpawner>(root, "eruptionspawner");
            // Only luggage that LooksLikeToothyLuggage accepts is cached as "toothy". The loop
            // stops once that key is filled.
            Luggage[] luggages = root.GetComponentsInChildren<Luggage>(true);
            for (int i = 0; i < luggages.Length; i++)
            {
                if (HasProto("toothy")) break;
                if (LooksLikeToothyLuggage(luggages[i])) CacheGo("toothy", luggages[i].gameObject);
            }

            SpawnGameObject[] spawns = root.GetComponentsInChildren<SpawnGameObject>(true);
            for (int si = 0; si < spawns.Length; si++)
            {
                GameObject sg = spawns[si] != null ? spawns[si].gameObject : null;
                if (sg == null) continue;
                string sgName = sg.name ?? "";
                // Same name order as in CacheMushroomCloudsByName: the explo name is checked
                // before the plain "SporeMushroom" name, which contains it.
                if (!HasProto("exploshroom") && sgName.IndexOf("SporeMushroomExplo", StringComparison.OrdinalIgnoreCase) >= 0)
                    CacheGo("exploshroom", sg);
                else if (!HasProto("poisonshroom") && sgName.IndexOf("SporeMushroom", StringComparison.OrdinalIgnoreCase) >= 0 &&
                         sgName.IndexOf("Explo", StringComparison.OrdinalIgnoreCase) < 0)
                    CacheGo("poisonshroom", sg);
            }

            CacheNamedVfxUnder(root);
            CachePerchExtras(root);
        }
    }
}
