/*
 * Spawns and drives environmental hazards at a luggage position: it finds and retimes a nearby
 * eruption, spawns spore clouds from mushroom templates, Photon-spawns ravens that then fly away,
 * bursts named scene VFX, and makes local hazard clones with networking and gate components
 * removed. Most template lookups try a cached prototype through GetProto first and then search the
 * loaded scenes, preferring active matches over inactive ones. Locally spawned clouds, ravens and
 * VFX are sent to other clients through BroadcastCloneIfLocal or BroadcastCloneTrap with a kind
 * byte. Shared state: _timedEruptionIds stops an eruption being retimed twice, OurRavenViewIds
 * holds raven view IDs from arming until fly-away cleanup, and _applyingRemoteClone suppresses
 * rebroadcast.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Peak.Island;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

namespace TrappedLuggage
{
    public partial class TrappedLuggagePlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks, IMatchmakingCallbacks
    {
        /// <summary>Nearest eruption object (or lava hazard) within range of the impact point.</summary>
        internal GameObject FindEruptionNear(Vector3 pos)
        {
            GameObject best = null;
            // Starting at 16 means only objects closer than 16 units can be returned.
            float bestDistance = 16f;
            // FindObjectsOfTypeAll also returns inactive objects and assets, so the scene checks
            // below are what limit the search to live scene instances.
            GameObject[] all = Resources.FindObjectsOfTypeAll<GameObject>();
            for (int i = 0; i < all.Length; i++)
            {
                GameObject go = all[i];
                // The eruption prototype and anything IsIgnoredHazardGo rejects are skipped, so a
                // cached template is never returned as the spawned eruption.
                if (go == null || go == _eruptionProto || IsIgnoredHazardGo(go)) continue;
                if (!go.scene.IsValid() || !go.scene.isLoaded) continue;
                string gn = go.name;
                // Spawner objects also contain "Eruption" in their names, so they are excluded
                // here before the name test.
                if (string.IsNullOrEmpty(gn) || gn.IndexOf("EruptionSpawner", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                bool named = gn.IndexOf("Eruption", StringComparison.OrdinalIgnoreCase) >= 0;
                bool hasLava = go.GetComponent<Lava>() != null;
                // A candidate needs "Eruption" in its name or a Lava component; everything else is
                // ignored.
                if (!named && !hasLava) continue;

                float d = Vector3.Distance(go.transform.position, pos);
                // The distance is that of the matching object even when an ancestor is returned,
                // e.g. a Lava child 5 units away whose "Eruption" parent is 20 units away still
                // wins at distance 5.
                if (d >= bestDistance) continue;

                // Lava-only child → use the nearest parent named "Eruption…".
                GameObject candidate = go;
                // When no ancestor has "Eruption" in its name, the Lava object itself stays the
                // candidate.
                if (!named && go.transform.parent != null)
                {
                    for (Transform p = go.transform.parent; p != null; p = p.parent)
                    {
                        if (p.name != null && p.name.IndexOf("Eruption", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            candidate = p.gameObject;
                            break;
                        }
                    }
                }

                best = candidate;
                bestDistance = d;
            }
            return best;
        }

        /// <summary>
        /// Polls once per frame, calling TryApplyPendingEruptionTiming after each yield and
        /// stopping on its first success; with frames = 30 there are at most 30 attempts, and the
        /// first one happens only after one frame has passed.
        /// </summary>
        private IEnumerator WaitAndApplyEruptionTiming(Vector3 pos, int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                yield return null;
                if (TryApplyPendingEruptionTiming(pos))
                    yield break;
            }
            Logger.LogWarning($"Eruption timing: spawned eruption was not found near {Fmt(pos)} after {frames} frames.");
        }

        internal void ApplyEruptionTiming(GameObject go, float speed, float skip)
        {
            if (go == null) return;
            // Tuning is keyed by instance ID; HashSet.Add returns false for a duplicate, so each
            // instance is tuned once. The ID is added before the body runs, so an instance whose
            // body throws is still marked and is not retried.
            int id = go.GetInstanceID();
            if (!_timedEruptionIds.Add(id)) return; // already tuned this instance

            try { ApplyEruptionTimingBody(go, speed, skip); }
            catch (Exception e) { Logger.LogWarning(go.name + ": eruption timing failed: " + e.Message); }
        }

        private void ApplyEruptionTimingBody(GameObject go, float speed, float skip)
        {
            // A speed equal to 1 leaves speeds alone and a skip of 0.01 seconds or less counts as
            // none; with both unchanged the eruption is left as is.
            bool changeSpeed = !Mathf.Approximately(speed, 1f);
            bool changeSkip = skip > 0.01f;

            if (!changeSpeed && !changeSkip)
            {
                Log(go.name + ": eruption timing left vanilla (WindupSpeed=1, SkipAheadSeconds=0).");
                return;
            }

            int particleSystems = 0;
            float maxStartDelay = 0f;
            ParticleSystem[] ps = go.GetComponentsInChildren<ParticleSystem>(true);
            ParticleSystem firstPs = null;
            for (int i = 0; i < ps.Length; i++)
            {
                ParticleSystem p = ps[i];
                if (p == null) continue;
                particleSystems++;
                ParticleSystem.MainModule main = p.main;
                // The largest start delay is read across all systems before any of them is zeroed
                // below; it is only used in the log line.
                maxStartDelay = Mathf.Max(maxStartDelay, main.startDelay.constant, main.startDelay.constantMax);
                // Speeds are multiplied, not set, e.g. speed 2 on a system already at 1.5 gives 3,
                // so a second pass would compound; the instance ID guard prevents that.
                if (changeSpeed) main.simulationSpeed *= speed;
                // Zeroing the start delay makes every system begin at once instead of after its
                // delay.
                if (changeSkip) main.startDelay = 0f;
                // Only the first non-null system in hierarchy order is kept; it alone is simulated
                // forward in the skip step.
                if (firstPs == null) firstPs = p;
            }

            int animators = 0;
            Animator[] an = go.GetComponentsInChildren<Animator>(true);
            for (int i = 0; i < an.Length; i++)
            {
                Animator a = an[i];
                if (a == null) continue;
                animators++;
                if (changeSpeed) a.speed *= speed;
                // Each Animator is advanced by skip seconds right after its speed has been scaled.
                if (changeSkip) a.Update(skip);
            }

            int animations = 0;
            Animation[] leg = go.GetComponentsInChildren<Animation>(true);
            for (int i = 0; i < leg.Length; i++)
            {
                Animation a = leg[i];
                if (a == null) continue;
                animations++;
                foreach (AnimationState state in a)
                {
                    if (state == null) continue;
                    if (changeSpeed) state.speed *= speed;
                    // Legacy Animation states are jumped forward by adding skip to their current
                    // time.
                    if (changeSkip) state.time += skip;
                }
            }

            // ---- Skip ahead: enable lava, restart it, enable colliders, simulate particles ----
            if (changeSkip)
            {
                // Enable inactive lava/magma/fire children.
                Transform[] all = go.GetComponentsInChildren<Transform>(true);
                // Only inactive objects whose own names contain "lava", "magma" or "fire" are
                // switched on; SetActive sets the object's own flag, so one under a still inactive
                // parent stays hidden.
                for (int i = 0; i < all.Length; i++)
                {
                    Transform t = all[i];
                    if (t == null || t.gameObject.activeSelf) continue;
                    string gn = t.name;
                    if (string.IsNullOrEmpty(gn)) continue;
                    if (gn.IndexOf("lava", StringComparison.OrdinalIgnoreCase) < 0 &&
                        gn.IndexOf("magma", StringComparison.OrdinalIgnoreCase) < 0 &&
                        gn.IndexOf("fire", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    t.gameObject.SetActive(true);
                }

                // Each Lava object is activated and its Start called again to restart it;
                // exceptions are swallowed so one failing Lava does not stop the rest.
                Lava[] lavas = go.GetComponentsInChildren<Lava>(true);
                for (int i = 0; i < lavas.Length; i++)
                {
                    Lava lava = lavas[i];
                    if (lava == null) continue;
                    lava.gameObject.SetActive(true);
                    try { lava.Start(); } catch { }
                }

                // Every collider under the eruption is enabled, including inactive children, so
                // the hazard can hit at once after the skip.
                Collider[] colliders = go.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < colliders.Length; i++)
                {
                    if (colliders[i] != null) colliders[i].enabled = true;
                }

                if (firstPs != null)
                {
                    // Simulate with withChildren and restart set jumps the first system and its
                    // child systems skip seconds from a fresh start using fixed steps; Play then
                    // continues from that point.
                    firstPs.Simulate(skip, true, true, true);
                    firstPs.Play(true);
                }
            }

            Log($"{go.name}: eruption timing speed={speed:0.##} skip={skip:0.##}s particles={particleSystems} maxStartDelay={maxStartDelay:0.##}s animators={animators} animations={animations}");
        }

        /// <summary>Spawns count spore clouds around origin and broadcasts each local clone.</summary>
        private int SpawnMushroomClouds(GameObject template, Vector3 origin, int count, string label)
        {
            // Returns how many clouds were actually made, which is less than count when a spawn
            // fails and 0 when count is 0 or negative.
            int spawned = 0;
            // The poison kind for labels containing "Poison" and the exploding kind otherwise; this
            // matches IsPoisonMushroomLabel.
            byte cloudKind = label != null && label.IndexOf("Poison", StringComparison.OrdinalIgnoreCase) >= 0 ? KindPoisonShroom : KindExploShroom;
            for (int k = 0; k < count; k++)
            {
                // Each cloud sits 0.4 units above origin with up to 0.25 units of random
                // horizontal jitter on each axis.
                Vector3 fogPos = origin + Vector3.up * 0.4f + new Vector3(Random.Range(-0.25f, 0.25f), 0f, Random.Range(-0.25f, 0.25f));
                GameObject go = SpawnOneMushroomCloud(template, fogPos, label);
                if (go == null) continue;
                // Only clouds that spawned are broadcast, with the cloud kind and the jittered
                // position.
                BroadcastCloneIfLocal(go, cloudKind, fogPos, Quaternion.identity, null, 0f, 0f, 0f);
                spawned++;
            }
            return spawned;
        }

        private GameObject SpawnOneMushroomCloud(GameObject template, Vector3 pos, string label)
        {
            if (template == null)
            {
                Logger.LogWarning($"{label} skipped — no mushroom template.");
                return null;
            }

            // The cloud source may differ from the template itself; see ResolveMushroomCloudSource
            // for the order.
            GameObject src = ResolveMushroomCloudSource(template, label);
            if (src == null)
            {
                Logger.LogWarning($"{label} had no spore cloud (toSpawn missing after WilIsland unload).");
                return null;
            }

            GameObject go = Instantiate(src, pos, Quaternion.identity);
            go.name = label + "Cloud_TrappedLuggage";
            // Activated explicitly in case the source prefab is stored inactive, then placed again
            // at the target position.
            go.SetActive(true);
            go.transform.SetPositionAndRotation(pos, Quaternion.identity);
            // The clone may be copied from a live scene cloud, so the field state it would inherit
            // is cleared.
            ResetStatusFields(go);

            // Every cloud removes itself after 10 seconds whatever happens to it.
            UnityEngine.Object.Destroy(go, 10f);
            return go;
        }

        private static bool IsPoisonMushroomLabel(string label)
        {
            return label != null && label.IndexOf("Poison", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private GameObject ResolveMushroomCloudSource(GameObject template, string label)
        {
            // Resolution order: the toSpawn prefab of a SpawnGameObject on the template or its
            // children, then a cached cloud prototype for the label's kind, then the template
            // itself if it already carries a StatusField, else null.
            SpawnGameObject spawner = template != null ? (template.GetComponent<SpawnGameObject>() ?? template.GetComponentInChildren<SpawnGameObject>(true)) : null;
            if (spawner != null && spawner.toSpawn != null)
                return spawner.toSpawn;

            // The cache key follows the same "Poison" label test used to pick the broadcast kind.
            string cachedKey = IsPoisonMushroomLabel(label) ? "poisonshroom_cloud" : "exploshroom_cloud";
            GameObject cached = GetProto(cachedKey);
            if (cached != null)
                return cached;

            // Template is already the spore FX prefab.
            if (template != null && template.GetComponentInChildren<StatusField>(true) != null)
                return template;

            return null;
        }

        private static void ResetStatusFields(GameObject go)
        {
            // Inactive children are included; each field is cleared of entry time and inflict
            // flags and forced enabled.
            StatusField[] fields = go.GetComponentsInChildren<StatusField>(true);
            for (int i = 0; i < fields.Length; i++)
            {
                if (fields[i] == null) continue;
                fields[i].lastEnteredTime = 0f;
                fields[i].inflicting = false;
                fields[i].characterInField = false;
                fields[i].enabled = true;
            }
        }

        private GameObject FindPoisonShroomTemplate()
        {
            // Order: cached prototype, then a named scene object, then a scan of SpawnGameObject
            // owners.
            GameObject cached = GetProto("poisonshroom");
            if (cached != null) return cached;

            GameObject named = FindNamedSceneObject(new[] { "Jungle_SporeMushroom" });
            // The named result is rejected if its name contains "Explo", so an exploding mushroom
            // is never used as the poison template.
            if (named != null && named.name != null && named.name.IndexOf("Explo", StringComparison.OrdinalIgnoreCase) < 0)
                return named;

            SpawnGameObject[] all = Resources.FindObjectsOfTypeAll<SpawnGameObject>();
            GameObject standby = null;
            for (int i = 0; i < all.Length; i++)
            {
                SpawnGameObject sg = all[i];
                if (sg == null || sg.gameObject == null) continue;
                GameObject go = sg.gameObject;
                // A valid scene and no hide flags exclude prefab assets and hidden objects; names
                // containing "TrappedLuggage" exclude this plugin's own clones.
                if (!go.scene.IsValid() || go.hideFlags != HideFlags.None) continue;
                if (go.name != null && go.name.Contains("TrappedLuggage")) continue;
                string n = go.name ?? "";
                if (!string.Equals(n, "Jungle_SporeMushroom", StringComparison.OrdinalIgnoreCase) &&
                    n.IndexOf("PoisonShroom", StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Names such as "PoisonShroomExplo" pass the test above, so "Explo" is rejected
                // again here.
                if (n.IndexOf("Explo", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                // The first active match is returned at once; otherwise the first inactive match
                // is kept as the result.
                if (go.activeInHierarchy) return go;
                if (standby == null) standby = go;
            }
            return standby;
        }

        private GameObject FindExploShroomTemplate()
        {
            // Same order as the poison lookup, but the scan matches by substring and has no
            // "Explo" exclusion.
            GameObject cached = GetProto("exploshroom");
            if (cached != null) return cached;

            GameObject named = FindNamedSceneObject(new[] { "Jungle_SporeMushroomExplo" });
            if (named != null) return named;

            SpawnGameObject[] all = Resources.FindObjectsOfTypeAll<SpawnGameObject>();
            GameObject standby = null;
            for (int i = 0; i < all.Length; i++)
            {
                SpawnGameObject sg = all[i];
                if (sg == null || sg.gameObject == null) continue;
                GameObject go = sg.gameObject;
                if (!go.scene.IsValid() || go.hideFlags != HideFlags.None) continue;
                if (go.name != null && go.name.Contains("TrappedLuggage")) continue;
                string n = go.name ?? "";
                if (n.IndexOf("SporeMushroomExplo", StringComparison.OrdinalIgnoreCase) < 0 &&
                    n.IndexOf("ExploShroom", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (go.activeInHierarchy) return go;
                if (standby == null) standby = go;
            }
            return standby;
        }

        private void SpawnRavens(Vector3 origin)
        {
            // The particle burst depends only on its setting and happens even when no raven can be
            // spawned.
            if (S<bool>(ravenBurstParticles))
                BurstSceneVfx(new[] { "Raven Particles" }, origin + Vector3.up * 0.5f, 8f, "Raven particles", false);

            // The prototype comes from the cache or from a scene RavenPerch's voiceThiefPrefab;
            // only its name is used by PhotonNetwork.Instantiate.
            GameObject proto = GetProto("voicethief");
            if (proto == null)
            {
                RavenPerch perch = FindSceneTemplate<RavenPerch>();
                proto = (perch != null && perch.voiceThiefPrefab != null) ? perch.voiceThiefPrefab.gameObject : null;
            }
            if (proto == null)
            {
                Logger.LogWarning("Perched ravens skipped — no RavenPerch / VoiceThief prefab in this biome (Gloom).");
                return;
            }

            // Integer Random.Range excludes its upper bound, so the +1 makes the max inclusive,
            // e.g. min 2 and max 4 give 2 to 4; Mathf.Max keeps at least one raven.
            int count = Mathf.Max(1, Random.Range(S<int>(ravenCountMin), S<int>(ravenCountMax) + 1));
            int spawned = 0;
            string protoName = proto.name;
            for (int i = 0; i < count; i++)
            {
                // Ravens form a ring of evenly spaced angles, e.g. count 3 gives 0, 120 and 240
                // degrees, each 0.2 units out and 0.45 below origin, facing along its angle.
                float angle = (360f / count) * i;
                Vector3 pos = origin + Vector3.down * 0.45f
                              + Quaternion.Euler(0f, angle, 0f) * (Vector3.forward * 0.2f);
                Quaternion rot = Quaternion.Euler(0f, angle, 0f);
                GameObject go = null;
                // Three spawn attempts in turn: Photon by prototype name, the networked helper,
                // then a local clone of the cached prototype; a raven with all three failing is
                // skipped.
                try { go = PhotonNetwork.Instantiate(protoName, pos, rot); }
                catch (Exception e) { Log("VoiceThief instantiate '" + protoName + "' failed: " + e.Message); }
                if (go == null) go = TryInstantiateNetworked("voicethief", pos, rot);
                if (go == null) go = CloneCachedProto("voicethief", pos, rot);
                if (go == null) continue;
                ArmRaven(go, pos, rot);
                BroadcastCloneIfLocal(go, KindRaven, pos, rot, null, 0f, 0f, 0f);
                spawned++;
            }

            // The warning fires only when every attempt in the ring failed.
            if (spawned == 0)
                Logger.LogWarning("Perched raven trap failed — could not Photon-spawn VoiceThief.");
            else
                Log($"Spawned {spawned} perched raven(s) out of luggage.");
        }

        /// <summary>Armed raven: place it on the perch, remember its view and scare it off shortly after.</summary>
        private void ArmRaven(GameObject go, Vector3 pos, Quaternion rot)
        {
            if (go == null) return;
            go.SetActive(true);
            go.transform.SetPositionAndRotation(pos, rot);
            PhotonView pv = go.GetComponent<PhotonView>() ?? go.GetComponentInChildren<PhotonView>(true);
            // Only positive view IDs are recorded, since 0 means the view has no allocated ID.
            if (pv != null && pv.ViewID > 0)
                OurRavenViewIds.Add(pv.ViewID);
            // Scaring starts right away; the coroutine waits a little before acting.
            StartCoroutine(ScareRavenOff(go));
        }

        private IEnumerator ScareRavenOff(GameObject go)
        {
            // Waits one frame and then 0.2 seconds so the raven is active and placed before it is
            // made to leave.
            yield return null;
            yield return new WaitForSeconds(0.2f);
            if (go == null) yield break;
            VoiceThief raven = go.GetComponent<VoiceThief>() ?? go.GetComponentInChildren<VoiceThief>(true);
            if (raven == null) yield break;
            PhotonView view = raven._networkView ?? raven.GetComponent<PhotonView>();
            // A networked raven uses the game's own FlyAway; a raven without a valid view uses the
            // local fly-away coroutine.
            if (view != null && view.ViewID > 0)
                raven.FlyAway();
            else
                StartCoroutine(OurRavenFlyAway(raven));
        }

        internal IEnumerator OurRavenFlyAway(VoiceThief raven)
        {
            yield return null;
            if (raven == null) yield break;
            if (raven.anim != null)
                raven.anim.Play("FlyAway", 0, 0f);
            // The lifetime comes from the setting with a floor of 0.5 seconds, or 6 seconds when
            // the setting entry is null.
            float life = ravenFlyLifetime != null ? Mathf.Max(0.5f, S<float>(ravenFlyLifetime)) : 6f;
            yield return new WaitForSeconds(life);
            if (raven == null) yield break;
            PhotonView view = raven._networkView ?? raven.GetComponent<PhotonView>();
            // For a networked raven the ID is dropped from the tracked set; only the master client
            // destroys it over the network, falling back to a local Destroy if that throws, and
            // other clients leave the object alone.
            if (view != null && view.ViewID > 0)
            {
                OurRavenViewIds.Remove(view.ViewID);
                if (PhotonNetwork.IsMasterClient)
                {
                    try { PhotonNetwork.Destroy(view); }
                    catch { Destroy(raven.gameObject); }
                }
                yield break;
            }
            Destroy(raven.gameObject);
        }

        /// <summary>Short visual pop (VFX only, no mushroom cloud damage), optionally pinned to the spawn position.</summary>
        private void BurstSceneVfx(string[] objectNames, Vector3 pos, float despawnAfter, string label, bool pinToSpawnPos)
        {
            // A proto whose name looks like flame VFX is rejected before the missing-proto check.
            GameObject proto = FindNamedSceneVfx(objectNames);
            if (proto != null && LooksLikeFlameVfx(proto.name))
            {
                Logger.LogWarning($"{label} skipped — proto '{proto.name}' is Caldera ghost-ball flame, not Gloom fog ghosts.");
                return;
            }
            if (proto == null)
            {
                Logger.LogWarning($"{label} skipped — no '{string.Join("' / '", objectNames)}' VFX in this biome.");
                return;
            }

            GameObject go = Instantiate(proto, pos, Quaternion.identity);
            go.name = label + "_TrappedLuggage";
            go.transform.SetPositionAndRotation(pos, Quaternion.identity);
            go.SetActive(true);
            // PhotonView components are removed immediately, so the burst exists only on this
            // client and is replayed elsewhere by the broadcast below.
            PhotonView[] views = go.GetComponentsInChildren<PhotonView>(true);
            for (int i = 0; i < views.Length; i++)
            {
                if (views[i] != null) DestroyImmediate(views[i]);
            }
            if (pinToSpawnPos)
            {
                // Pinning moves every descendant to the spawn position, collapsing offsets the
                // prefab had; the root is already there.
                Transform[] tr = go.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < tr.Length; i++)
                {
                    if (tr[i] != null && tr[i] != go.transform)
                        tr[i].position = pos;
                }
            }
            PlayAllParticles(go, pinToSpawnPos);
            Log($"{label} burst '{proto.name}' at luggage.");
            // A despawn time of 0 or below leaves the burst in the scene.
            if (despawnAfter > 0f) Destroy(go, despawnAfter);
            // While a remote clone is being applied no broadcast is sent, so a replayed burst is
            // not echoed back out.
            if (!_applyingRemoteClone)
            {
                bool ghost = label != null && label.IndexOf("ghost", StringComparison.OrdinalIgnoreCase) >= 0;
                // The ghost kind for labels containing "ghost" and the raven kind otherwise; the
                // despawn time travels with it.
                BroadcastCloneTrap(ghost ? KindGhostVfx : KindRavenVfx, pos, Quaternion.identity, 0, despawnAfter, 0f, 0f);
            }
        }

        /// <summary>Named scene VFX: cached proto first, then a scene particle system (or its parent) by name.</summary>
        private GameObject FindNamedSceneVfx(string[] names)
        {
            // Two passes: every name is checked in the cache first, then the scene is scanned name
            // by name, so earlier names win, e.g. names A and B with only an inactive A and an
            // active B return the inactive A.
            if (names == null || names.Length == 0) return null;
            for (int i = 0; i < names.Length; i++)
            {
                string wanted = names[i];
                if (string.IsNullOrEmpty(wanted)) continue;
                GameObject cached = GetProto(VfxProtoKey(wanted));
                if (cached != null) return cached;
            }

            ParticleSystem[] all = Resources.FindObjectsOfTypeAll<ParticleSystem>();
            for (int n = 0; n < names.Length; n++)
            {
                string wanted = names[n];
                if (string.IsNullOrEmpty(wanted)) continue;
                GameObject best = null;
                for (int i = 0; i < all.Length; i++)
                {
                    ParticleSystem p = all[i];
                    if (p == null) continue;
                    GameObject go = p.gameObject;
                    if (go == null || !go.scene.IsValid() || go.hideFlags != HideFlags.None) continue;
                    if (go.name != null && go.name.Contains("TrappedLuggage")) continue;

                    // Match the object or its parent by exact name or "name …" prefix.
                    GameObject match = null;
                    // A name matches exactly or when followed by a space, e.g. "Raven Particles
                    // (1)" matches "Raven Particles" but "Raven ParticlesX" does not; a parent
                    // match returns the parent object.
                    if (go.name == wanted || (go.name != null && go.name.StartsWith(wanted + " ")))
                        match = go;
                    else if (go.transform.parent != null)
                    {
                        string pn = go.transform.parent.name;
                        if (pn == wanted || (pn != null && pn.StartsWith(wanted + " ")))
                            match = go.transform.parent.gameObject;
                    }
                    if (match == null) continue;
                    // Within one name an active match is returned at once; otherwise the first
                    // inactive match is used.
                    if (match.activeInHierarchy) return match;
                    if (best == null) best = match;
                }
                if (best != null) return best;
            }
            return null;
        }

        private static void StripPhotonViews(GameObject go)
        {
            if (go == null) return;
            // Removes every PhotonView, inactive children included, immediately so later code in
            // the same frame no longer sees them.
            PhotonView[] views = go.GetComponentsInChildren<PhotonView>(true);
            for (int i = 0; i < views.Length; i++)
            {
                if (views[i] != null) DestroyImmediate(views[i]);
            }
        }

        /// <summary>Turns off run-setting gates on a clone.</summary>
        private static void DisableRunSettingGates(GameObject go)
        {
            if (go == null) return;
            // Inactive children are included; the gate components are only disabled, not removed.
            DisableBasedOnRunSettings[] gates = go.GetComponentsInChildren<DisableBasedOnRunSettings>(true);
            for (int i = 0; i < gates.Length; i++)
            {
                if (gates[i] != null) gates[i].enabled = false;
            }
        }

        private static void StripLuggageShell(GameObject go)
        {
            if (go == null) return;
            // Both Luggage and Item components are removed immediately, inactive children
            // included, leaving the rest of the object in place.
            Luggage[] luggages = go.GetComponentsInChildren<Luggage>(true);
            for (int i = 0; i < luggages.Length; i++)
            {
                if (luggages[i] != null) DestroyImmediate(luggages[i]);
            }
            Item[] items = go.GetComponentsInChildren<Item>(true);
            for (int i = 0; i < items.Length; i++)
            {
                if (items[i] != null) DestroyImmediate(items[i]);
            }
        }

        /// <summary>Plain local clone: no PUN, gates off, activated at the given position.</summary>
        private GameObject CloneHazardAt(GameObject template, Vector3 pos, Quaternion rot, string label, float destroyAfter)
        {
            if (template == null)
            {
                Logger.LogWarning($"{label} skipped — no template to clone.");
                return null;
            }

            GameObject go = Instantiate(template, pos, rot);
            go.name = label + "_TrappedLuggage";
            // An inactive template gives an inactive clone, so the views and gates are removed
            // before SetActive enables its components.
            StripPhotonViews(go);
            DisableRunSettingGates(go);
            go.transform.SetPositionAndRotation(pos, rot);
            go.SetActive(true);
            ResetStatusFields(go);
            // A destroyAfter of 0 or below keeps the clone until something else removes it.
            if (destroyAfter > 0f) Destroy(go, destroyAfter);
            Log($"{label}: cloned '{template.name}' -> '{go.name}' at {Fmt(pos)} destroyAfter={destroyAfter:0.##}s");
            return go;
        }

        /// <summary>Fires spawners and trigger events, optionally explodes AOEs, then plays all particles.</summary>
        private void FireHazardFx(GameObject go, bool explodeAoe)
        {
            if (go == null) return;

            // Order: spawners fire, then trigger events, then AOEs if requested, then particles;
            // each call is wrapped so one failure only logs and the rest still run.
            SpawnGameObject[] spawners = go.GetComponentsInChildren<SpawnGameObject>(true);
            Log($"{go.name}: FireHazardFx explodeAoe={explodeAoe} spawners={spawners.Length}");
            for (int i = 0; i < spawners.Length; i++)
            {
                if (spawners[i] == null) continue;
                try { spawners[i].Go(); }
                catch (Exception e) { Logger.LogWarning(go.name + ": SpawnGameObject.Go failed: " + e.Message); }
            }

            TriggerEvent[] events = go.GetComponentsInChildren<TriggerEvent>(true);
            Log($"{go.name}: TriggerEvent count={events.Length}");
            for (int i = 0; i < events.Length; i++)
            {
                TriggerEvent te = events[i];
                if (te == null) continue;
                // Reset so the event fires again.
                te.hasTriggered = false;
                te.hasActivated = false;
                try { te.Trigger(); }
                catch (Exception e) { Logger.LogWarning(go.name + ": TriggerEvent.Trigger failed: " + e.Message); }
            }

            if (explodeAoe)
            {
                // AOEs explode only when explodeAoe is set; otherwise they stay untouched.
                AOE[] aoes = go.GetComponentsInChildren<AOE>(true);
                Log($"{go.name}: AOE.Explode count={aoes.Length}");
                for (int i = 0; i < aoes.Length; i++)
                {
                    if (aoes[i] == null) continue;
                    try { aoes[i].Explode(); }
                    catch (Exception e) { Logger.LogWarning(go.name + ": AOE.Explode failed: " + e.Message); }
                }
            }

            // Particles play last, unpinned, after every spawner and event has fired.
            PlayAllParticles(go, false);
        }
    }
}
