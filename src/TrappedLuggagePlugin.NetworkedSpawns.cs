/*
 * Spawns trap objects (mob packs, lit dynamite, bee swarms and a condor) at a position or around a
 * player, and runs a local physics step for spiders that are attacking. Every spawn goes through
 * TryInstantiate, which tries four sources in turn: a remembered Photon resource path, a list of
 * candidate paths, a prefab built at runtime and registered in Photon's DefaultPool under a
 * prefixed key, and finally a local clone of a cached prototype. After each instantiate, the
 * object's PhotonView is copied into the view fields of the game scripts it carries. Coroutines
 * then keep forcing mobs into chase and despawn objects whose lifetime has run out. Dynamite that
 * must not cook items has its view ID shared through a custom Photon event, so that clients other
 * than the master record it in OurDynamiteViewIds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace TrappedLuggage
{
    public partial class TrappedLuggagePlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks, IMatchmakingCallbacks
    {
        /// <summary>
        /// Returns null only when all four sources fail. _prefabCache remembers whichever path last
        /// worked, including the pool key, so later calls skip the search. For example, if
        /// "BeeSwarm" fails but pool registration works, the cache holds NetPoolKey("beeswarm"),
        /// and the next call instantiates that key straight away in the first block.
        /// </summary>
        GameObject TryInstantiate(string cacheKey, string[] candidates, Vector3 pos, Quaternion rot)
        {
            // An empty cached string counts as no cache entry. If the cached path returns null
            // without throwing, the entry is kept and the candidate paths are still tried below.
            if (_prefabCache.TryGetValue(cacheKey, out string cached) && !string.IsNullOrEmpty(cached))
            {
                try
                {
                    GameObject g = PhotonNetwork.Instantiate(cached, pos, rot, 0);
                    if (g != null)
                    {
                        // Prefabs registered in the pool are stored inactive (see
                        // EnsureNetworkedTrapPrefab), so their copies have to be switched on here.
                        g.SetActive(true);
                        WirePhotonViewFields(g);
                        return g;
                    }
                }
                catch (Exception ex)
                {
                    Log($"Cached prefab '{cached}' failed ({ex.Message}), re-resolving...");
                    // Only a path that throws is dropped from the cache, which forces the
                    // candidate list and the pool to be searched again on this call.
                    _prefabCache.Remove(cacheKey);
                }
            }

            // Candidates are tried in array order. The first one that returns an object is cached
            // for this key.
            foreach (var path in candidates)
            {
                try
                {
                    var g = PhotonNetwork.Instantiate(path, pos, rot, 0);
                    if (g != null)
                    {
                        g.SetActive(true);
                        WirePhotonViewFields(g);
                        _prefabCache[cacheKey] = path;
                        return g;
                    }
                }
                catch (Exception ex) { Log($"Prefab '{path}' failed: {ex.Message}"); }
            }

            // This step needs a room and a prototype for the key. It registers the pool prefab on
            // demand before instantiating it.
            GameObject net = TryInstantiateNetworked(cacheKey, pos, rot);
            if (net != null)
            {
                _prefabCache[cacheKey] = NetPoolKey(cacheKey);
                return net;
            }

            // This copy exists only on this client. It returns null when no prototype is cached
            // for the key.
            return CloneCachedProto(cacheKey, pos, rot);
        }

        /// <summary>
        /// The clone gets the "_TrappedLuggage" suffix that IsOurTrapObject looks for.
        /// StripPhotonViews runs on it before it is activated, and its position is set again after
        /// activation.
        /// </summary>
        GameObject CloneCachedProto(string cacheKey, Vector3 pos, Quaternion rot)
        {
            GameObject proto = GetProto(cacheKey);
            if (proto == null) return null;
            GameObject clone = Instantiate(proto, pos, rot);
            clone.name = cacheKey + "_TrappedLuggage";
            StripPhotonViews(clone);
            clone.SetActive(true);
            clone.transform.SetPositionAndRotation(pos, rot);
            Log($"{cacheKey}: cloned cached proto '{proto.name}' at {Fmt(pos)}");
            return clone;
        }

        static string NetPoolKey(string cacheKey) => NetPoolPrefix + cacheKey;

        /// <summary>
        /// An object counts as spawned by this plugin when its name starts with the pool prefix or
        /// contains "TrappedLuggage" anywhere. For example, "beeswarm_TrappedLuggage" matches
        /// through the substring test. A null object or an empty name never matches.
        /// </summary>
        internal static bool IsOurTrapObject(GameObject go)
        {
            if (go == null || string.IsNullOrEmpty(go.name)) return false;
            return go.name.StartsWith(NetPoolPrefix, StringComparison.Ordinal) ||
                   go.name.IndexOf("TrappedLuggage", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Does nothing unless Photon's prefab pool is a DefaultPool, because registration writes
        /// into that pool's ResourceCache. The list of ready keys is logged at most once, on the
        /// first run that registers at least one key.
        /// </summary>
        void RegisterNetworkedTrapPrefabs()
        {
            if (!(PhotonNetwork.PrefabPool is DefaultPool)) return;
            var registered = new List<string>();
            for (int i = 0; i < NetworkedTrapKeys.Length; i++)
            {
                string key = NetworkedTrapKeys[i];
                if (EnsureNetworkedTrapPrefab(key)) registered.Add(key);
            }
            if (!_loggedNetPrefabs && registered.Count > 0)
            {
                _loggedNetPrefabs = true;
                Log("Photon trap prefabs ready: " + string.Join(", ", registered.ToArray()));
            }
        }

        /// <summary>
        /// Idempotent: returns true when the pool key already maps to a live object. Otherwise it
        /// builds the entry from a copy of the cached prototype. The copy is inactive, at the
        /// origin, kept across scene loads, and carries a fresh PhotonView.
        /// PhotonNetwork.Instantiate resolves a prefab name through the pool on each client, so a
        /// remote client can only create the object if it has the same key registered. Returns
        /// false on any exception or when no prototype is cached.
        /// </summary>
        bool EnsureNetworkedTrapPrefab(string cacheKey)
        {
            try
            {
                var pool = PhotonNetwork.PrefabPool as DefaultPool;
                if (pool == null || pool.ResourceCache == null) return false;

                string poolKey = NetPoolKey(cacheKey);
                // An entry whose object has been destroyed compares equal to null, so it is
                // rebuilt below.
                if (pool.ResourceCache.TryGetValue(poolKey, out GameObject existing) && existing != null)
                    return true;

                GameObject proto = GetProto(cacheKey);
                if (proto == null) return false;

                // A copy is registered instead of the prototype itself, so the cached prototype
                // keeps its own components and state.
                GameObject reg = Instantiate(proto);
                reg.name = poolKey;
                reg.transform.position = Vector3.zero;
                reg.transform.rotation = Quaternion.identity;
                // Stored inactive so the registered template does not run its scripts in the
                // scene. Each spawned copy is activated after instantiation.
                reg.SetActive(false);
                // Keeps the pool entry valid after a scene change. Without this the cached
                // reference would point to a destroyed object.
                Object.DontDestroyOnLoad(reg);
                StripPhotonViews(reg);
                DisableRunSettingGates(reg);
                if (!AttachFreshPhotonView(reg))
                {
                    // The half-built copy is destroyed so that no inactive object is left behind
                    // without a pool entry.
                    Object.Destroy(reg);
                    return false;
                }

                pool.ResourceCache[poolKey] = reg;
                return true;
            }
            catch (Exception ex)
            {
                Log($"EnsureNetworkedTrapPrefab({cacheKey}) failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Reuses a PhotonView on the root or adds one. ViewID 0 leaves the view unassigned until
        /// instantiation. With synchronization off and an empty observed list, the view streams no
        /// state and only carries RPCs. Returns true whenever the object is non-null.
        /// </summary>
        static bool AttachFreshPhotonView(GameObject proto)
        {
            if (proto == null) return false;

            var pv = proto.GetComponent<PhotonView>();
            if (pv == null) pv = proto.AddComponent<PhotonView>();

            pv.ViewID = 0;
            pv.Synchronization = ViewSynchronization.Off;
            if (pv.ObservedComponents == null)
                pv.ObservedComponents = new List<Component>();
            else
                pv.ObservedComponents.Clear();

            WirePhotonViewFields(proto, pv);
            return true;
        }

        /// <summary>
        /// Points each known script's view field at the given view or, when none is given, at the
        /// first PhotonView found on the root or any child, inactive children included. Every
        /// component type is looked up the same way, root first and then children. Types that are
        /// absent are skipped. Returns early when no view exists.
        /// </summary>
        static void WirePhotonViewFields(GameObject go, PhotonView pv = null)
        {
            if (go == null) return;
            if (pv == null)
                pv = go.GetComponent<PhotonView>() ?? go.GetComponentInChildren<PhotonView>(true);
            if (pv == null) return;

            var spider = go.GetComponent<Spider>() ?? go.GetComponentInChildren<Spider>(true);
            if (spider != null) spider.photonView = pv;

            var vft = go.GetComponent<VenusFlyTrap>() ?? go.GetComponentInChildren<VenusFlyTrap>(true);
            if (vft != null) vft.view = pv;

            var condor = go.GetComponent<Condor>() ?? go.GetComponentInChildren<Condor>(true);
            if (condor != null) condor.view = pv;

            var voice = go.GetComponent<Peak.Island.VoiceThief>() ?? go.GetComponentInChildren<Peak.Island.VoiceThief>(true);
            if (voice != null) voice._networkView = pv;

            var spike = go.GetComponent<Peak.SpikeTrap>() ?? go.GetComponentInChildren<Peak.SpikeTrap>(true);
            if (spike != null) spike.view = pv;

            var weed = go.GetComponent<TumbleWeed>() ?? go.GetComponentInChildren<TumbleWeed>(true);
            if (weed != null) weed.photonView = pv;
        }

        /// <summary>
        /// Returns null outside a room or when the pool prefab cannot be registered. Exceptions are
        /// logged and also give null.
        /// </summary>
        GameObject TryInstantiateNetworked(string cacheKey, Vector3 pos, Quaternion rot)
        {
            if (!PhotonNetwork.InRoom) return null;
            if (!EnsureNetworkedTrapPrefab(cacheKey)) return null;

            try
            {
                string poolKey = NetPoolKey(cacheKey);
                GameObject spawned = PhotonNetwork.Instantiate(poolKey, pos, rot, 0);
                if (spawned == null) return null;

                spawned.SetActive(true);
                // Renames the copy unless its name already contains the marker, so that
                // IsOurTrapObject's substring test matches it. An empty name is left unchanged.
                if (!string.IsNullOrEmpty(spawned.name) &&
                    spawned.name.IndexOf("TrappedLuggage", StringComparison.Ordinal) < 0)
                    spawned.name = cacheKey + "_TrappedLuggage";
                WirePhotonViewFields(spawned);
                return spawned;
            }
            catch (Exception ex)
            {
                Log($"Photon instantiate {NetPoolKey(cacheKey)} failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Null-safe, because SpawnMobPack passes the result of a failed spawn straight through.
        /// </summary>
        void AggroMob(GameObject go, Character target)
        {
            if (go == null || target == null) return;
            StartCoroutine(AggroMobRoutine(go, target));
        }

        /// <summary>
        /// Waits one frame plus 0.05 s, then forces aggro six times at 0.2 s intervals. The passes
        /// land at about 0.05, 0.25, 0.45, 0.65, 0.85 and 1.05 s after the first frame, so the
        /// state is written again if the mob's own logic changes it in between. The routine stops
        /// as soon as the mob or the target is destroyed.
        /// </summary>
        IEnumerator AggroMobRoutine(GameObject go, Character target)
        {
            yield return null;
            yield return new WaitForSeconds(0.05f);
            for (int pass = 0; pass < 6; pass++)
            {
                if (go == null || target == null) yield break;
                ForceMobAggro(go, target);
                yield return new WaitForSeconds(0.2f);
            }
        }

        /// <summary>
        /// Records the mob's instance ID in OurMobIds and forces it awake, mobile and chasing the
        /// target. It backdates the spawn time by 1 s and the last-attack time by 100 s. It also
        /// removes the target's owner from Beetle.playersIgnoredUntil. When both sides have usable
        /// views, the chase state and the target are also sent to all clients.
        /// </summary>
        static void ForceMobAggro(GameObject go, Character target)
        {
            if (go == null || target == null) return;

            Mob mob = go.GetComponent<Mob>() ?? go.GetComponentInChildren<Mob>(true);
            if (mob == null) return;

            OurMobIds.Add(mob.GetInstanceID());

            mob.sleeping = false;
            mob.hasBrain = true;
            mob.forceNoMovement = false;
            mob.mobState = Mob.MobState.Chase;
            // Raises the aggro distance to at least 40 and keeps a larger value unchanged.
            mob.aggroDistance = Mathf.Max(mob.aggroDistance, 40f);
            mob._timeSpawned = Time.time - 1f;
            mob._timeLastAttacked = Time.time - 100f;
            mob._timeLastCheckedForTarget = Time.time;
            mob.SetForcedTarget(target);
            mob.targetChar = target;
            mob.targetPos = target.Center;
            mob.UpdateSleeping();

            if (Beetle.playersIgnoredUntil != null)
            {
                var tpv = target.GetComponent<PhotonView>() ?? target.photonView;
                if (tpv != null && tpv.Owner != null) Beetle.playersIgnoredUntil.Remove(tpv.Owner);
            }

            PhotonView mpv = go.GetComponent<PhotonView>() ?? go.GetComponentInChildren<PhotonView>(true);
            PhotonView tpvTarget = target.GetComponent<PhotonView>() ?? target.photonView;
            // An RPC needs this mob's view, and the target's ViewID must be a real assigned ID,
            // because receivers look the character up by that number.
            if (mpv != null && tpvTarget != null && tpvTarget.ViewID > 0)
            {
                mpv.RPC("RPC_SyncMobState", RpcTarget.All, (int)Mob.MobState.Chase);
                mpv.RPC("RPC_SyncTargetCharacter", RpcTarget.All, tpvTarget.ViewID);
            }
        }

        /// <summary>
        /// Random.Range with int arguments excludes its upper bound, so max + 1 makes max
        /// reachable. For example, min 2 and max 4 gives 2, 3 or 4 mobs. Positions spread around
        /// the opener when there is one, otherwise around origin. A lifetime of 0 or less means the
        /// mobs are never despawned.
        /// </summary>
        void SpawnMobPack(string[] paths, string cacheKey, Vector3 origin, Character opener,
            int min, int max, float lifetime = 0f)
        {
            int count = UnityEngine.Random.Range(min, max + 1);
            Log($"{cacheKey}: spawning {count} (min={min} max={max} life={lifetime:0.#}s) near {(opener != null ? opener.characterName : "luggage")} at {Fmt(origin)}");
            int spawned = 0;
            for (int i = 0; i < count; i++)
            {
                Vector3 p = opener != null
                    ? SpreadAround(opener.Center, i, count)
                    : SpreadAround(origin, i, count);

                var go = TryInstantiate(cacheKey, paths, p, UnityEngine.Random.rotation);
                if (go != null)
                {
                    spawned++;
                    ScheduleDespawn(go, lifetime);
                    Log($"{cacheKey}[{i + 1}/{count}]: spawned '{go.name}' at {Fmt(go.transform.position)}");
                }
                else Logger.LogWarning($"{cacheKey}[{i + 1}/{count}]: instantiate failed at {Fmt(p)}");
                // Called on every pass, including failed spawns, because AggroMob returns at once
                // when the object or the opener is null.
                AggroMob(go, opener);
            }
            Log($"{cacheKey}: done ({spawned}/{count} spawned)");
        }

        void ScheduleDespawn(GameObject go, float seconds)
        {
            if (go == null || seconds <= 0f) return;
            StartCoroutine(DespawnAfter(go, seconds));
        }

        /// <summary>
        /// For a networked object, the master calls PhotonNetwork.Destroy, which removes it for
        /// everyone. Any other client only destroys its local copy. Objects without an assigned
        /// view, or any object while outside a room, are destroyed locally. If either destroy
        /// throws, the catch falls back to a plain Destroy.
        /// </summary>
        IEnumerator DespawnAfter(GameObject go, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            if (go == null) yield break;
            Log($"{go.name}: lifetime {seconds:0.#}s expired — despawning TL trap object");
            try
            {
                var pv = go.GetComponent<PhotonView>() ?? go.GetComponentInChildren<PhotonView>(true);
                bool networked = PhotonNetwork.InRoom && pv != null && pv.ViewID > 0;

                if (networked && !PhotonNetwork.IsMasterClient)
                {
                    Destroy(go);
                    yield break;
                }

                if (networked) PhotonNetwork.Destroy(go);
                else Destroy(go);
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"{go.name}: despawn threw {ex.Message}");
                if (go != null) Destroy(go);
            }
        }

        /// <summary>
        /// Index 0, a count of 1 or less, or a spacing of 0 or less returns the centre itself. The
        /// remaining count - 1 items are spaced evenly on a circle of radius spacing. For example,
        /// count 5 puts indices 1 to 4 at yaws 0, 90, 180 and 270, each 2 units from the centre,
        /// all at the centre's height.
        /// </summary>
        static Vector3 SpreadAround(Vector3 center, int index, int count, float spacing = 2f)
        {
            if (count <= 1 || index <= 0 || spacing <= 0f) return center;
            int surrounding = count - 1;
            float yaw = 360f / surrounding * (index - 1);
            Vector3 p = center + Quaternion.Euler(0f, yaw, 0f) * (Vector3.forward * spacing);
            p.y = center.y;
            return p;
        }

        /// <summary>
        /// Stops with a warning if the dynamite prefab cannot be resolved. Otherwise it waits 0.2 s
        /// and drops the sticks 0.9 above the origin. Each stick is tried first as a room item and
        /// then through TryInstantiate with four candidate paths. Each stick that spawns is made to
        /// fall under physics and gets the trap fuse.
        /// </summary>
        IEnumerator SpawnLitDynamite(Vector3 origin)
        {
            if (!TryResolveDynamite(out ushort unusedId, out string prefabName))
            {
                Logger.LogWarning("Lit Dynamite trap failed — could not resolve Dynamite prefab.");
                yield break;
            }

            yield return new WaitForSeconds(0.2f);

            // The floor of 1 means at least one stick always drops. For example, a count range of
            // 0 to 0 gives Range(0, 1) = 0, which becomes 1.
            int count = Mathf.Max(1, UnityEngine.Random.Range(S(dynamiteCountMin), S(dynamiteCountMax) + 1));
            Log($"LIT DYNAMITE: dropping {count} stick(s) fuse={S(dynamiteFuseSeconds):0.##}s cook={S(dynamiteCooksItems)}");

            int spawned = 0;
            for (int i = 0; i < count; i++)
            {
                Vector3 pos = origin + Vector3.up * 0.9f;
                // Each stick sits 0.08 higher than the one before and gets a small horizontal
                // jitter, so the sticks do not spawn inside each other.
                pos += new Vector3(UnityEngine.Random.Range(-0.12f, 0.12f), i * 0.08f, UnityEngine.Random.Range(-0.12f, 0.12f));
                GameObject go = null;
                try
                {
                    go = PhotonNetwork.InstantiateItemRoom(prefabName, pos, UnityEngine.Random.rotation, true);
                }
                catch (Exception ex)
                {
                    Log($"InstantiateItemRoom({prefabName}) failed: {ex.Message}");
                }

                if (go == null)
                    go = TryInstantiate("dynamite", new[]
                    {
                        "0_Items/" + prefabName, prefabName, "0_Items/Dynamite", "Dynamite"
                    }, pos, UnityEngine.Random.rotation);

                if (go == null)
                {
                    Logger.LogWarning($"LIT DYNAMITE[{i + 1}/{count}]: spawn failed at {Fmt(pos)}");
                    continue;
                }

                var pv = go.GetComponent<PhotonView>();

                var dyn = go.GetComponent<Dynamite>() ?? go.GetComponentInChildren<Dynamite>(true);
                // Only needed when cooking is disabled. The view ID is recorded locally and then
                // broadcast, and the broadcast skips view IDs that are not positive.
                if (!S(dynamiteCooksItems) && pv != null)
                {
                    OurDynamiteViewIds.Add(pv.ViewID);
                    BroadcastDynamiteNoCook(pv.ViewID);
                }

                var item = go.GetComponent<Item>();
                if (item != null)
                {
                    // Adds physics when the item has no rigidbody yet, then forces it
                    // non-kinematic with gravity and wakes it, so the stick drops instead of
                    // hanging in place.
                    if (item.rig == null) item.AddPhysics();
                    item.SetKinematicNetworked(false);
                    if (item.rig != null)
                    {
                        item.rig.isKinematic = false;
                        item.rig.useGravity = true;
                        item.rig.WakeUp();
                    }
                }

                if (dyn != null)
                    ApplyTrapDynamiteFuse(dyn);

                spawned++;
                Log($"LIT DYNAMITE[{i + 1}/{count}]: '{go.name}' at {Fmt(go.transform.position)} view={(pv != null ? pv.ViewID : 0)}");
            }

            Log($"LIT DYNAMITE: done ({spawned}/{count} spawned)");
        }

        /// <summary>
        /// Sets the starting and remaining fuse from the configured seconds. A value of 0 or less
        /// keeps the starting fuse at 1 with 0 remaining. For example, 3 s gives 3 and 3, while 0
        /// gives 1 and 0. If writing the fuel data entry throws, the fuse fields are still set and
        /// the flare is still lit.
        /// </summary>
        void ApplyTrapDynamiteFuse(Dynamite dyn)
        {
            float sec = S(dynamiteFuseSeconds);
            float starting = sec <= 0f ? 1f : sec;
            float remaining = sec <= 0f ? 0f : sec;

            dyn.startingFuseTime = starting;
            dyn.fuseTime = remaining;

            try
            {
                var fuel = dyn.GetData((DataEntryKey)10, dyn.SetupDefaultFuel);
                if (fuel != null) fuel.Value = remaining;
            }
            catch (Exception ex)
            {
                Log("LIT DYNAMITE: could not write Fuel data (" + ex.Message + ")");
            }

            dyn.LightFlare();
            Log($"LIT DYNAMITE: lit fuse remaining={remaining:0.##}s starting={starting:0.##}s");
        }

        /// <summary>
        /// Resets NextExplosionNoCook after two frames, which leaves the flag set for the rest of
        /// the current frame and all of the next.
        /// </summary>
        internal IEnumerator ClearDynamiteNoCookFlag()
        {
            yield return null;
            yield return null;
            NextExplosionNoCook = false;
        }

        /// <summary>
        /// Only the master in a room sends this, and nothing is sent while a remote clone is being
        /// applied or when the view ID is not positive. The payload is magic, protocol, sub-code
        /// and view ID, in that order. It goes reliably to all receivers, the sender included.
        /// </summary>
        void BroadcastDynamiteNoCook(int viewId)
        {
            if (_applyingRemoteClone) return;
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            if (viewId <= 0) return;
            var content = new object[] { EruptionEventMagic, EruptionEventProtocol, SubDynamiteNoCook, viewId };
            try
            {
                PhotonNetwork.RaiseEvent(EruptionEventCode, content, new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
            }
            catch (Exception ex) { Logger.LogWarning("Dynamite no-cook event failed: " + ex.Message); }
        }

        void ReceiveDynamiteNoCook(object[] arr)
        {
            // The master returns here because it recorded the ID itself when spawning. Arrays with
            // fewer than four entries are ignored. The view ID is read from index 3.
            if (PhotonNetwork.IsMasterClient || arr == null || arr.Length < 4) return;
            int viewId = ToInt(arr[3]);
            if (viewId <= 0) return;
            OurDynamiteViewIds.Add(viewId);
        }

        /// <summary>
        /// Draws a count of at least 1 and centres the swarms one unit above the origin. Only
        /// spawns that have a BeeSwarm component are counted and made angry. The warning fires only
        /// when none of them had one.
        /// </summary>
        void SpawnBeeSwarm(Vector3 origin)
        {
            int count = Mathf.Max(1, UnityEngine.Random.Range(S(beeSwarmCountMin), S(beeSwarmCountMax) + 1));
            Vector3 center = origin + Vector3.up;
            int spawned = 0;
            for (int i = 0; i < count; i++)
            {
                Vector3 p = SpreadAround(center, i, count);
                var go = TryInstantiate("beeswarm", new[] { "BeeSwarm" }, p, Quaternion.identity);
                if (go == null) continue;
                var swarm = go.GetComponent<BeeSwarm>();
                if (swarm != null)
                {
                    swarm.lastSawBeehivePosition = origin;
                    swarm.GetAngry(S(beeSwarmAngerTime));
                    spawned++;
                }
            }
            if (spawned == 0) Logger.LogWarning("Bee swarm spawn failed — no BeeSwarm prefab.");
            else Log($"Bee swarm: spawned {spawned}/{count}.");
        }

        /// <summary>
        /// Needs an opener. The condor appears at least 4 units above the opener's centre and is
        /// then armed. The nest origin is passed as separate coordinates in the clone broadcast.
        /// </summary>
        void SpawnCondor(Vector3 origin, Character opener)
        {
            if (opener == null) { Logger.LogWarning("Condor skipped — no opener."); return; }

            float height = Mathf.Max(4f, S(condorHeight));
            Vector3 p = opener.Center + Vector3.up * height;

            var go = TrySpawnMapProp<Condor>("condor", new[] { "Condor", "0_Items/Condor" }, p, Quaternion.identity);
            if (go == null)
            {
                Logger.LogWarning("Condor skipped — no prefab or WilIsland proto cached.");
                return;
            }

            ArmCondor(go, opener, origin);
            BroadcastCloneIfLocal(go, KindCondor, p, Quaternion.identity, opener, origin.x, origin.y, origin.z);
        }

        /// <summary>
        /// Records the condor's ID in OurCondorIds and sets its start positions to the spawn point,
        /// with a radius of at least 2. It gives the condor a nest and a carry trigger when these
        /// are missing. The swoop goes through an RPC when the condor has an assigned view and the
        /// opener has a view; otherwise it is called locally. The object is destroyed locally after
        /// at least 4 s.
        /// </summary>
        void ArmCondor(GameObject go, Character opener, Vector3 nestOrigin)
        {
            if (go == null || opener == null) return;
            go.SetActive(true);
            var condor = go.GetComponent<Condor>() ?? go.GetComponentInChildren<Condor>(true);
            if (condor == null) { Logger.LogWarning("Condor clone had no Condor component."); return; }

            Vector3 spawnPos = go.transform.position;
            OurCondorIds.Add(condor.gameObject.GetInstanceID());

            condor._initPos = spawnPos;
            condor._lastPos = spawnPos;
            condor.radius = Mathf.Max(2f, S(condorRadius));

            EnsureCondorNest(condor, nestOrigin);
            EnsureCondorCarryTrigger(condor, go);

            var opv = opener.GetComponent<PhotonView>() ?? opener.photonView;
            var cpv = condor.view ?? go.GetComponent<PhotonView>();
            if (cpv != null && cpv.ViewID > 0 && opv != null)
                cpv.RPC("RPCA_CondorAction", RpcTarget.All, opv, Condor.CondorActionType.Swoop);
            else
                condor.Swoop(opener);

            float life = Mathf.Max(4f, S(condorLifetime));
            Destroy(go, life);
            Log($"Condor spawned '{go.name}' at {Fmt(spawnPos)} lifetime={life:0.##}s target={opener.characterName}");
        }

        /// <summary>
        /// Keeps an existing nest. Otherwise it makes an empty object at least 6 units above the
        /// origin, which lives 2 s longer than the condor's floored lifetime. For example, a
        /// lifetime of 3 keeps the condor for 4 s and the nest for 7 s.
        /// </summary>
        void EnsureCondorNest(Condor condor, Vector3 origin)
        {
            if (condor.nest != null) return;
            var nest = new GameObject("TL_CondorNest");
            nest.transform.position = origin + Vector3.up * Mathf.Max(6f, S(condorNestHeight));
            condor.nest = nest;
            Destroy(nest, Mathf.Max(5f, S(condorLifetime)) + 2f);
            Log($"Condor: dummy nest at {Fmt(nest.transform.position)}");
        }

        /// <summary>
        /// Adds a child sphere trigger with radius 2.2 when the condor has no carry trigger. The
        /// trigger starts inactive.
        /// </summary>
        static void EnsureCondorCarryTrigger(Condor condor, GameObject go)
        {
            if (condor.carryTrigger != null) return;
            var trig = new GameObject("TL_CondorCarryTrigger");
            trig.transform.SetParent(go.transform, false);
            var col = trig.AddComponent<SphereCollider>();
            col.isTrigger = true;
            col.radius = 2.2f;
            condor.carryTrigger = trig;
            trig.SetActive(false);
        }

        /// <summary>
        /// Runs one physics step of an attacking spider. Each call adds Time.fixedDeltaTime to
        /// sinceGrab. A spider that is not attacking only has its weaving animation turned off. The
        /// spider lets go when the target is carried or dead, or when the target's Web status falls
        /// below 0.025. Only the client that owns the target applies pull forces. currentDistance
        /// is updated even when there is no target.
        /// </summary>
        internal static void RunLocalSpiderFixed(Spider spider)
        {
            if (spider == null) return;

            if (spider.spiderState != Spider.SpiderState.Attacking)
            {
                if (spider.anim != null) spider.anim.SetBool("Weaving", false);
                return;
            }

            spider.sinceGrab += Time.fixedDeltaTime;
            if (spider.anim != null)
                spider.anim.SetBool("Weaving", spider.sinceGrab < spider.pullWaitTime);

            Character target = spider.targetPlayer;
            if (target != null)
            {
                if (target.data != null && (target.data.isCarried || target.data.dead))
                {
                    spider.RPCA_LetGo();
                    return;
                }

                if (spider.targetRig != null) spider.targetPos = spider.targetRig.position;

                // Attack updates run with true only for a local, living target once the pull wait
                // has passed. They run with false for remote targets. A local target still inside
                // the wait gets no update.
                if (target.IsLocal && spider.sinceGrab > spider.pullWaitTime &&
                    (target.data == null || !target.data.dead))
                    spider.UpdateAttack(true);
                else if (!target.IsLocal)
                    spider.UpdateAttack(false);

                var tpv = target.photonView ?? target.GetComponent<PhotonView>();
                bool owns = target.IsLocal || (tpv != null && tpv.IsMine);

                if (owns && spider.dragToPoint != null && spider.targetRig != null)
                {
                    Vector3 dir = (spider.dragToPoint.position - (target.Head + Vector3.up)).normalized;
                    // Inside the wait the target is held with keepUprightForce. After the wait,
                    // dragForce is scaled by the distance curve, or by 1 when there is no curve.
                    // In both cases the first force argument is 0.2 times the second.
                    if (spider.sinceGrab > spider.pullWaitTime)
                    {
                        float f = spider.distancePullStrengthCurve != null
                            ? spider.distancePullStrengthCurve.Evaluate(Vector3.Distance(
                                spider.dragToPoint.position, target.Head + Vector3.up))
                            : 1f;
                        target.refs?.movement?.ApplyExtraDrag(spider.extraDrag, true);
                        target.AddForceToBodyPart(spider.targetRig, dir * (spider.dragForce * 0.2f) * f, dir * spider.dragForce * f);
                    }
                    else
                    {
                        target.refs?.movement?.ApplyExtraDrag(spider.extraDrag, true);
                        target.AddForceToBodyPart(spider.targetRig, dir * (spider.keepUprightForce * 0.2f),
                            dir * spider.keepUprightForce);
                    }

                    if (target.data != null)
                        target.data.sinceGrounded = Mathf.Clamp(target.data.sinceGrounded, 0f, 1f);

                    if (target.refs?.afflictions != null &&
                        target.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Web) < 0.025f)
                    {
                        spider.RPCA_LetGo();
                        return;
                    }
                }
            }

            if (spider.startPoint != null)
                spider.currentDistance = Vector3.Distance(spider.startPoint.position, spider.targetPos);
        }
    }
}
