/*
 * Carries out the single trap effects fired when luggage opens: arrows in the opener, mandrakes,
 * anti-grav spheres, jellyfish, tumbleweeds, mushroom clouds, ticks and urchins, plus helpers that
 * find and neutralize trick-luggage templates. Most spawners draw a count with Random.Range over a
 * configured min and max passed through S. They try a network or named-prefab spawn first and fall
 * back to cloning a loaded template. The spawned prop is then armed by activating it, placing it
 * and starting a coroutine that fires it at the opener. Local spawns are announced through
 * BroadcastCloneIfLocal or BroadcastCloneTrap, and SpawnAntiSphereAt is the receiving side for
 * spheres.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Peak;
using Zorro.Core;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using TMPro;

namespace TrappedLuggage
{
    public partial class TrappedLuggagePlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks, IMatchmakingCallbacks
    {
        // ------------------- flag implementations -------------------
        private void SpawnArrowTraps(Vector3 origin, Character opener)
        {
            // Without an affliction component there is nothing to stick arrows into, so the early
            // return also skips the clone broadcast.
            if (opener?.refs?.afflictions == null)
            {
                Logger.LogWarning("Arrow trap skipped — no opener afflictions.");
                return;
            }

            // Arrows stick INTO the opener, not onto the luggage.
            int arrows = Random.Range(S(arrowCountMin), S(arrowCountMax) + 1);
            // Random.Range on ints excludes its upper bound, hence the +1 above: min 2 and max 4
            // gives 2, 3 or 4 arrows. Arrows are stuck locally only when this client owns the
            // opener, while the broadcast carries the opener's view id and the same count.
            StickArrowsOnOwner(opener, arrows);
            BroadcastCloneTrap(KindArrows, origin, Quaternion.identity,
                ViewIdOf(opener), arrows, 0f, 0f);
            Log($"Stuck {arrows} arrow(s) into {opener.characterName ?? "opener"}.");
        }

        // Only the owning client may write character affliction state.
        private static bool OwnsCharacter(Character character)
        {
            if (character == null) return false;
            // Tries the view field, then photonView, then a component lookup; with no view at all
            // the character counts as not owned.
            PhotonView view = character.view != null ? character.view
                : character.photonView ?? character.GetComponent<PhotonView>();
            return view != null && view.IsMine;
        }

        /// <summary>
        /// Adds count thorns through the opener's afflictions, doing nothing for a zero or negative
        /// count, missing afflictions, or a character this client does not own.
        /// </summary>
        private static void ApplyThornsOnOwner(Character opener, int count)
        {
            if (count <= 0 || opener?.refs?.afflictions == null || !OwnsCharacter(opener)) return;
            opener.refs.afflictions.AddThorns(0, count);
        }

        /// <summary>
        /// Same guards as ApplyThornsOnOwner, so a non-owner call never writes affliction state.
        /// </summary>
        private static void StickArrowsOnOwner(Character opener, int count)
        {
            if (count <= 0 || opener?.refs?.afflictions == null || !OwnsCharacter(opener)) return;

            // A flat look direction with squared length under 0.01 is treated as missing and
            // replaced by world forward, so Normalize always gets a usable vector.
            Vector3 forward = opener.data != null ? opener.data.lookDirection_Flat : Vector3.forward;
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
            forward.Normalize();

            for (int i = 0; i < count; i++)
            {
                // Arrows are spread evenly around the body with up to 15 degrees of jitter; for 4
                // arrows the base angles are 0, 90, 180 and 270.
                float angle = (360f / Mathf.Max(1, count)) * i + Random.Range(-15f, 15f);
                Vector3 direction = Quaternion.Euler(0f, angle, 0f) * forward;
                // Each hit point lies 0.25 out from Center along its direction and between 0.2
                // below and 0.3 above it, and the arrow is given the reversed direction so it
                // points inward.
                Vector3 hitPoint = opener.Center + direction * 0.25f
                    + Vector3.up * Random.Range(-0.2f, 0.3f);
                opener.refs.afflictions.AddArrow(hitPoint, -direction);
            }
        }

        private void SpawnMandrakes(Vector3 origin)
        {
            // Max(1, ...) gives at least one mandrake even if the configured range rolls 0.
            int count = Mathf.Max(1, Random.Range(S(mandrakeCountMin), S(mandrakeCountMax) + 1));
            int spawned = 0;
            for (int i = 0; i < count; i++)
            {
                // Mandrakes are stacked 0.15 apart starting 0.35 above origin, so three of them
                // sit at 0.35, 0.5 and 0.65.
                Vector3 target = origin + Vector3.up * (0.35f + i * 0.15f);
                GameObject go = null;

                // Native PUN spawn first — Mandrake is a Photon-syncable item prefab.
                try
                {
                    // Any exception from the network spawn is swallowed so the named-prefab
                    // fallback below still gets a chance.
                    go = PhotonNetwork.InstantiateItemRoom("Mandrake", target, Random.rotation, isRecoverable: true);
                }
                catch
                {
                    // swallow and fall through to the generic instantiate path
                }

                if (go == null)
                    go = TryInstantiate("mandrake", new[] { "0_Items/Mandrake", "Mandrake" }, target, Random.rotation);
                // A failed spawn is skipped and not counted, so spawned can end below count.
                if (go == null) continue;
                spawned++;

                go.SetActive(true);
                go.transform.position = target;
                StartCoroutine(ForceMandrakeScream(go));
            }

            if (spawned == 0)
                Logger.LogWarning("Mandrake trap failed — could not instantiate Mandrake prefab.");
            else
                Log($"Spawned {spawned} mandrake(s) on luggage.");
        }

        private IEnumerator ForceMandrakeScream(GameObject go)
        {
            // The object may be destroyed during the 0.35 second wait, hence the null check before
            // looking for the Mandrake component.
            yield return new WaitForSeconds(0.35f);
            if (go == null) yield break;

            var mandrake = go.GetComponent<Mandrake>() ?? go.GetComponentInChildren<Mandrake>(true);
            if (mandrake == null) yield break;

            var view = mandrake.view ?? go.GetComponent<PhotonView>();
            // A ViewID of 0 or less means the view is not registered on the network, so the scream
            // is called directly and plays only on this client.
            if (view != null && view.ViewID > 0)
            {
                // Scream on every client through the mandrake's PhotonView.
                view.RPC(nameof(Mandrake.RPC_Scream), RpcTarget.All);
            }
            else
            {
                mandrake.RPC_Scream();
            }
        }

        private void SpawnAntiSphere(Vector3 origin, Character opener)
        {
            // Centred on the opener when there is one, otherwise 1.2 above the luggage origin.
            int spheres = Mathf.Max(1, Random.Range(S(antiSphereCountMin), S(antiSphereCountMax) + 1));
            // Spawn over the opener — spread a bit around their Center.
            Vector3 center = opener != null ? opener.Center : origin + Vector3.up * 1.2f;

            int spawned = 0;
            for (int i = 0; i < spheres; i++)
            {
                Vector3 pos = SpreadAround(center, i, spheres, 2f);
                // Only spheres that actually spawned are counted, and each one is broadcast
                // because broadcast is true.
                if (TrySpawnOneAntiSphere(pos, opener, broadcast: true)) spawned++;
            }

            if (spawned == 0)
                Logger.LogWarning("Anti-grav sphere failed — no AntiSphere prefab found (antizooka not loaded?).");
            else
                Log($"Anti-grav sphere: spawned {spawned}/{spheres}.");
        }

        /// <summary>Spawns one AntiSphere. Returns false if no prefab could be found.</summary>
        private bool TrySpawnOneAntiSphere(Vector3 pos, Character opener, bool broadcast)
        {
            // When ResolveAntiSpherePrefab leaves a resolved name, that name is tried first, ahead
            // of two stock names; otherwise five candidate names are tried in order.
            ResolveAntiSpherePrefab();
            var searchNames = string.IsNullOrEmpty(_resolvedAntiSpherePrefab)
                ? new[] { "AntiSphere", "AntigravSphere", "AntiGravSphere", "AntiGravBubble", "0_Items/AntiSphere" }
                : new[] { _resolvedAntiSpherePrefab, "AntiSphere", "AntigravSphere" };

            var go = TryInstantiate("antisphere", searchNames, pos, Quaternion.identity);
            if (go == null)
            {
                // Last resort is cloning a loaded template, with its PhotonViews stripped so the
                // local copy carries no network view.
                var template = FindAntiSphereTemplate();
                if (template == null) return false;
                go = Object.Instantiate(template.gameObject, pos, Quaternion.identity);
                go.name = "AntiSphere_TrappedLuggage";
                go.SetActive(true);
                StripPhotonViews(go);
            }
            FinishAntiSphere(go, pos);
            // Only the sender side broadcasts; SpawnAntiSphereAt never does, so a received sphere
            // is not announced again.
            if (broadcast)
                BroadcastCloneIfLocal(go, KindAntiSphere, pos, Quaternion.identity, opener, 0f, 0f, 0f);
            return true;
        }

        /// <summary>Receiver side: build the same sphere locally, no RPCs.</summary>
        private void SpawnAntiSphereAt(Vector3 pos, Character opener)
        {
            // The receiver tries CloneLocalProp and then the template, and never attempts a
            // named-prefab instantiation. The template copy is activated by FinishAntiSphere
            // rather than here.
            var go = CloneLocalProp("antisphere", pos, Quaternion.identity);
            if (go == null)
            {
                var template = FindAntiSphereTemplate();
                if (template == null) return;
                go = Object.Instantiate(template.gameObject, pos, Quaternion.identity);
                go.name = "AntiSphere_TrappedLuggage";
                StripPhotonViews(go);
            }
            FinishAntiSphere(go, pos);
        }

        private void FinishAntiSphere(GameObject go, Vector3 pos)
        {
            if (go == null) return;
            go.SetActive(true);
            go.transform.position = pos;
            // Nothing here schedules the sphere's removal.
            Log($"Anti-grav sphere spawned at {pos} (no lifetime).");
        }

        // ------------------- jellyfish -------------------
        private void SpawnJellyfish(Vector3 origin, Character opener)
        {
            // Without a scene template the whole trap is skipped, before the named-prefab spawn is
            // even tried.
            var template = FindSceneTemplate<SlipperyJellyfish>();
            if (template == null)
            {
                Logger.LogWarning("Jellyfish skipped — no SlipperyJellyfish in this biome (Shore).");
                return;
            }
            var templateObj = template.gameObject;
            int count = Mathf.Max(1, Random.Range(S(jellyfishCountMin), S(jellyfishCountMax) + 1));
            // At the opener's feet — ArmJellyfish then triggers each one on the opener.
            Vector3 center = GetFeetPosition(opener, origin);
            int spawned = 0;
            for (int i = 0; i < count; i++)
            {
                Vector3 pos = SpreadAround(center, i, count, 2f);
                var go = TrySpawnMapProp<SlipperyJellyfish>("jellyfish",
                    new[] { "SlipperyJellyfish", "Jellyfish" }, pos, Quaternion.identity);
                if (go == null)
                {
                    // The template copy has every PhotonView destroyed at once, so it stays a
                    // purely local object.
                    go = Object.Instantiate(templateObj, pos, Quaternion.identity);
                    go.name = "SlipperyJellyfish_TrappedLuggage";
                    go.SetActive(true);
                    var pvs = go.GetComponentsInChildren<PhotonView>(true);
                    for (int p = 0; p < pvs.Length; p++)
                    {
                        if (pvs[p] != null) Object.DestroyImmediate(pvs[p]);
                    }
                }

                // The template exists by this point, so each iteration yields an object and
                // spawned always ends equal to count.
                ArmJellyfish(go, opener, pos);
                BroadcastCloneIfLocal(go, KindJellyfish, pos, Quaternion.identity, opener, 0f, 0f, 0f);
                spawned++;
            }
            Log($"Spawned {spawned} jellyfish at opener feet.");
        }

        private void ArmJellyfish(GameObject go, Character opener, Vector3 pos)
        {
            if (go == null) return;
            go.SetActive(true);
            go.transform.position = pos;
            StartCoroutine(TriggerJellyfishSoon(go, opener));
        }

        // Wait one frame after spawning, then trigger the jellyfish on the opener.
        private IEnumerator TriggerJellyfishSoon(GameObject go, Character opener)
        {
            // A one-frame wait comes before the trigger; the jellyfish or the opener may be gone
            // after it.
            yield return null;
            if (go == null || opener == null) yield break;

            var jelly = go.GetComponent<SlipperyJellyfish>()
                        ?? go.GetComponentInChildren<SlipperyJellyfish>(true);
            if (jelly == null) yield break;

            // The opener's view is looked up through refs.view, then GetComponent, then
            // photonView; an opener with no registered view (ViewID 0 or less) is never triggered.
            var charView = opener?.refs != null ? opener.refs.view : null;
            if (charView == null) charView = opener.GetComponent<PhotonView>() ?? opener.photonView;
            if (charView == null || charView.ViewID <= 0) yield break;

            // Prefer the relay RPC the game uses; fall back to a local trigger.
            if (jelly.relay == null)
                jelly.relay = go.GetComponentInParent<TriggerRelay>() ?? go.GetComponentInChildren<TriggerRelay>(true);
            // A missing relay reference is looked for among parents and then children, and is
            // stored back on the jellyfish for later use.
            var relayView = jelly.relay != null ? jelly.relay.view : null;
            if (relayView != null && relayView.ViewID > 0)
            {
                // The relay RPC goes to all clients with the jellyfish's sibling index under its
                // parent and the opener's view id.
                int sibling = jelly.transform.GetSiblingIndex();
                relayView.RPC("RPCA_TriggerWithTarget", RpcTarget.All, sibling, charView.ViewID);
            }
            else
            {
                // Without a networked relay the jellyfish is triggered locally with the opener's
                // view id.
                jelly.Trigger(charView.ViewID);
            }
        }
        // ------------------- tumbleweeds -------------------
        private void SpawnTumbleweeds(Vector3 origin, Character opener)
        {
            int count = Mathf.Max(1, Random.Range(S(tumbleweedCountMin), S(tumbleweedCountMax) + 1));
            int spawned = 0;
            for (int i = 0; i < count; i++)
            {
                // Each tumbleweed starts 1.1 above origin, offset at random within a 2.4 by 2.4
                // horizontal square.
                Vector3 pos = origin + Vector3.up * 1.1f + new Vector3(
                    Random.Range(-1.2f, 1.2f),
                    0f,
                    Random.Range(-1.2f, 1.2f));
                Quaternion rot = Random.rotation;

                GameObject go = TryInstantiate("tumbleweed",
                    new[] { "TumbleWeed", "Tumbleweed", "0_Items/TumbleWeed" }, pos, rot);
                if (go == null)
                    go = CloneLocalProp("tumbleweed", pos, rot) ?? CloneSceneTemplate<TumbleWeed>(pos, rot);
                if (go == null) continue;

                ArmTumbleweed(go, opener, pos);
                BroadcastCloneIfLocal(go, KindTumbleweed, pos, rot, opener, 0f, 0f, 0f);
                spawned++;
            }

            if (spawned == 0)
                Logger.LogWarning("Tumbleweed trap failed — could not Photon-spawn TumbleWeed.");
            else
                Log($"Spawned {spawned} tumbleweed(s).");
        }

        private void ArmTumbleweed(GameObject go, Character opener, Vector3 pos)
        {
            if (go == null) return;
            go.SetActive(true);
            go.transform.position = pos;

            var weed = go.GetComponent<TumbleWeed>() ?? go.GetComponentInChildren<TumbleWeed>(true);
            if (weed != null)
            {
                // Forces full power and a power multiplier of at least 1. The instance id goes
                // into OurTumbleweedIds, which marks this tumbleweed as spawned by the trap.
                weed.testFullPower = true;
                weed.powerMultiplier = Mathf.Max(weed.powerMultiplier, 1f);
                OurTumbleweedIds.Add(weed.GetInstanceID());
            }

            StartCoroutine(ShoveTumbleweed(go, opener));
        }

        private IEnumerator ShoveTumbleweed(GameObject go, Character opener)
        {
            yield return null;
            if (go == null) yield break;

            var weed = go.GetComponent<TumbleWeed>() ?? go.GetComponentInChildren<TumbleWeed>(true);
            // Uses the tumbleweed's own rig when the component is found, otherwise a Rigidbody on
            // the root object.
            var rig = weed != null ? weed.rig : go.GetComponent<Rigidbody>();
            if (rig == null) yield break;

            Vector3 dir = Vector3.forward;
            if (opener != null)
            {
                // The push aims horizontally at the opener; if the weed is almost on top of them
                // (squared length under 0.01) the opener's facing is used instead.
                dir = opener.Center - go.transform.position;
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.01f) dir = opener.transform.forward;
            }
            // The fixed 0.15 lift tilts the push upward: a flat (1,0,0) becomes (1,0.15,0), which
            // normalizes to about (0.989,0.148,0).
            dir.y = 0.15f;
            dir.Normalize();

            // VelocityChange ignores mass, so the weed gets an instant 18 units per second
            // whatever its Rigidbody mass.
            rig.AddForce(dir * 18f, ForceMode.VelocityChange);
        }

        // ------------------- exploding mushrooms -------------------
        private void SpawnExplodingMushrooms(Vector3 origin)
        {
            // The exploding-mushroom trap needs a loaded template and is skipped without one.
            var template = FindExploShroomTemplate();
            if (template == null)
            {
                Logger.LogWarning("Exploding mushrooms skipped — no Jungle_SporeMushroomExplo in this biome (Tropics).");
                return;
            }
            int popsRequested = Mathf.Max(1, Random.Range(S(explodingMushroomCountMin), S(explodingMushroomCountMax) + 1));
            // SpawnMushroomClouds returns how many clouds it made; this method logs only when that
            // is above zero.
            int spawned = SpawnMushroomClouds(template, origin, popsRequested, "Exploshroom");
            if (spawned > 0)
                Log($"Popped {spawned} exploshroom cloud(s) at luggage.");
        }

        private void SpawnPoisonMushrooms(Vector3 origin)
        {
            // Same flow as the exploding mushrooms, using the poison template.
            var template = FindPoisonShroomTemplate();
            if (template == null)
            {
                Logger.LogWarning("Poison mushrooms skipped — no Jungle_SporeMushroom in this biome (Tropics PoisonShrooms).");
                return;
            }
            int puffsRequested = Mathf.Max(1, Random.Range(S(poisonMushroomCountMin), S(poisonMushroomCountMax) + 1));
            int spawned = SpawnMushroomClouds(template, origin, puffsRequested, "Poison shroom");
            if (spawned > 0)
                Log($"Spawned {spawned} poison spore cloud(s) at luggage.");
        }

        // ------------------- trick luggage -------------------
        private void ApplyTrickLuggageAt(Luggage opened, Vector3 origin)
        {
            // The work is handed to a coroutine so SpawnTrickLuggage can spread it over frames.
            StartCoroutine(SpawnTrickLuggage(opened, origin));
        }

        private static GameObject FindActivateOnOpen(GameObject go)
        {
            if (go == null) return null;
            var luggage = go.GetComponent<Luggage>() ?? go.GetComponentInChildren<Luggage>(true);
            // Returns the first Luggage's activateOnOpen object, or null if there is no Luggage or
            // it has none.
            return luggage != null && luggage.activateOnOpen != null ? luggage.activateOnOpen : null;
        }

        // A cloned bag must not register as real, openable luggage or items.
        private static void NeutralizeClonedLuggage(GameObject go)
        {
            if (go == null) return;
            // A clone loses its PhotonViews and run-setting gates, then every Luggage and Item
            // component, so it cannot be opened or picked up.
            StripPhotonViews(go);
            DisableRunSettingGates(go);

            var bags = go.GetComponentsInChildren<Luggage>(true);
            for (int i = 0; i < bags.Length; i++)
            {
                var bag = bags[i];
                if (bag == null) continue;
                // Each bag is taken out of the static ALL_LUGGAGE list before it is destroyed, so
                // the list keeps no reference to a destroyed component.
                if (Luggage.ALL_LUGGAGE != null && Luggage.ALL_LUGGAGE.Contains(bag))
                    Luggage.ALL_LUGGAGE.Remove(bag);
                Object.DestroyImmediate(bag);
            }

            var items = go.GetComponentsInChildren<Item>(true);
            for (int i = 0; i < items.Length; i++)
            {
                if (items[i] != null) Object.DestroyImmediate(items[i]);
            }
        }

        private static void HideOpenedLuggageVisual(Luggage opened)
        {
            if (opened == null) return;

            // The opened bag is hidden rather than destroyed: animators, renderers and colliders
            // are turned off, and parts under a TrappedLuggage-named clone are left visible.
            var animators = opened.GetComponentsInChildren<Animator>(true);
            for (int i = 0; i < animators.Length; i++)
            {
                if (animators[i] != null) animators[i].enabled = false;
            }

            var renderers = opened.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] == null || IsOurClone(renderers[i].gameObject)) continue;
                renderers[i].enabled = false;
            }

            var colliders = opened.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] == null || IsOurClone(colliders[i].gameObject)) continue;
                colliders[i].enabled = false;
            }
        }

        private static bool IsOurClone(GameObject go)
        {
            for (Transform t = go != null ? go.transform : null; t != null; t = t.parent)
            {
                // Walks from the object up through its parents; a name containing "TrappedLuggage"
                // anywhere on that chain marks a clone, which matches names given here such as
                // "AntiSphere_TrappedLuggage".
                if (t.name != null && t.name.Contains("TrappedLuggage")) return true;
            }
            return false;
        }

        private static bool LooksLikeToothyLuggage(Luggage bag)
        {
            if (bag == null || bag.gameObject == null) return false;
            // Checks run in order: an activateOnOpen object, then the "Trap" tag (CompareTag
            // throws on an undefined tag, hence the catch), then case-insensitive name matches.
            if (bag.activateOnOpen != null) return true;

            try
            {
                if (bag.gameObject.CompareTag("Trap")) return true;
            }
            catch (Exception)
            {
                // tag may not be defined
            }

            string objName = bag.gameObject.name ?? "";
            string display = bag.displayName ?? "";
            return objName.IndexOf("Trap", StringComparison.OrdinalIgnoreCase) >= 0
                || objName.IndexOf("Clown", StringComparison.OrdinalIgnoreCase) >= 0
                || objName.IndexOf("Trick", StringComparison.OrdinalIgnoreCase) >= 0
                || display.IndexOf("Clown", StringComparison.OrdinalIgnoreCase) >= 0
                || display.IndexOf("Trap", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private GameObject FindToothyLuggageTemplate(Luggage except)
        {
            // A cached prototype takes precedence over the search below.
            var proto = GetProto("toothy");
            if (proto != null) return proto;

            // FindObjectsOfTypeAll also returns inactive objects and loaded assets. Candidates
            // exclude the opened bag, this plugin's clones and anything with hideFlags set.
            var all = Resources.FindObjectsOfTypeAll<Luggage>();
            GameObject best = null;
            int bestScore = 0;
            for (int i = 0; i < all.Length; i++)
            {
                var bag = all[i];
                if (bag == null || bag.gameObject == null) continue;
                if (except != null && bag == except) continue;
                var obj = bag.gameObject;
                if (obj.name != null && obj.name.Contains("TrappedLuggage")) continue;
                if (obj.hideFlags != HideFlags.None) continue;
                if (!LooksLikeToothyLuggage(bag)) continue;

                // Example score: a closed, Trap-tagged bag with activateOnOpen, "Trap" in its
                // name, active in a scene and no TrickLuggage scores 1+10+8+3+1+4 = 27. A
                // candidate outside any valid scene gets +2 instead of the active bonus. Because
                // the comparison is strict, ties keep the earlier candidate.
                int score = 1;
                if (bag.activateOnOpen != null) score += 10;
                if (bag.GetComponent<TrickLuggage>() != null || bag.GetComponentInChildren<TrickLuggage>(true) != null)
                    score += 5;
                try
                {
                    if (obj.CompareTag("Trap")) score += 8;
                }
                catch (Exception)
                {
                    // tag may not be defined
                }
                if (bag.state == Luggage.LuggageState.Closed) score += 3;
                if (!obj.scene.IsValid()) score += 2;
                else if (obj.activeInHierarchy) score++;

                string objName = obj.name ?? "";
                if (objName.IndexOf("Trap", StringComparison.OrdinalIgnoreCase) >= 0) score += 4;
                if (objName.IndexOf("Clown", StringComparison.OrdinalIgnoreCase) >= 0) score += 3;

                if (score > bestScore)
                {
                    bestScore = score;
                    best = obj;
                }
            }
            // Null when no bag passes the filters.
            return best;
        }

        private TrickLuggage FindTrickLuggageTemplate(Luggage except)
        {
            // The prototype is used only if it actually holds a TrickLuggage component.
            var proto = GetProto("trickluggage");
            if (proto != null)
            {
                var found = proto.GetComponent<TrickLuggage>() ?? proto.GetComponentInChildren<TrickLuggage>(true);
                if (found != null) return found;
            }

            var all = Resources.FindObjectsOfTypeAll<TrickLuggage>();
            TrickLuggage best = null;
            int bestScore = 0;
            for (int i = 0; i < all.Length; i++)
            {
                var trick = all[i];
                if (trick == null || trick.gameObject == null) continue;
                // Skips the TrickLuggage that belongs to the bag just opened.
                if (except != null && trick.GetComponentInParent<Luggage>() == except) continue;
                var obj = trick.gameObject;
                if (obj.name != null && obj.name.Contains("TrappedLuggage")) continue;
                if (obj.hideFlags != HideFlags.None) continue;

                // Example: a TrickLuggage with a statusField whose object is in no valid scene
                // scores 1+3+2 = 6; an active scene object with a statusField scores 5.
                int score = 1;
                if (trick.statusField != null) score += 3;
                if (obj.activeInHierarchy) score++;
                if (!obj.scene.IsValid()) score += 2;

                if (score > bestScore)
                {
                    bestScore = score;
                    best = trick;
                }
            }
            return best;
        }

        // ------------------- tick -------------------
        // BugfixOnYou is spawned directly with the native PhotonNetwork.Instantiate
        // (same network spawn game code uses), then AttachBug + TryFindCharacterAndAttachBug
        // run on it.
        private void SpawnTickTrap(Vector3 origin, Character opener)
        {
            // Ticks need a target character, so a null opener skips the trap with a warning.
            if (opener == null)
            {
                Logger.LogWarning("Tick trap skipped — no opener at " + Fmt(origin) + ".");
                return;
            }

            // Looks in the view field first, then photonView.
            var charView = (opener.view != null) ? opener.view : opener.photonView;
            if (charView == null)
            {
                Logger.LogWarning($"Tick trap skipped — opener '{opener.characterName}' has no PhotonView.");
                return;
            }

            int count = Mathf.Max(1, Random.Range(S(tickCountMin), S(tickCountMax) + 1));
            int attached = 0;

            for (int i = 0; i < count; i++)
            {
                // Each attach runs in its own try, so one failure is logged with its 1-based index
                // and the remaining ticks are still tried.
                try
                {
                    // Native network spawn of the bug prefab, replicated to every client.
                    if (AttachOneTick(opener, charView))
                        attached++;
                }
                catch (Exception ex)
                {
                    Logger.LogWarning($"Tick trap[{i + 1}/{count}]: attach failed ({ex.Message})");
                }
            }

            if (attached == 0)
                Logger.LogWarning($"Tick trap failed — could not attach a tick to '{opener.characterName}'.");
            else
                Log($"Tick trap: attached {attached}/{count} tick(s) to '{opener.characterName}'.");
        }

        /// <summary>Spawns and attaches one tick; returns whether it is registered as attached.</summary>
        private bool AttachOneTick(Character opener, PhotonView charView)
        {
            // Network-spawns the prefab by resource name at the opener's Center, in group 0, so it
            // appears on every client.
            var go = PhotonNetwork.Instantiate(
                "BugfixOnYou", opener.Center, Quaternion.identity, 0);
            if (go == null) return false;

            var bugfix = go.GetComponent<Bugfix>() ?? go.GetComponentInChildren<Bugfix>(true);
            if (bugfix == null) return false;

            // Both attach calls use the opener's view id, and success is judged only by whether
            // Bugfix.AllAttachedBugs now holds this instance.
            bugfix.AttachBug(charView.ViewID);
            bugfix.TryFindCharacterAndAttachBug(charView.ViewID);
            return Bugfix.AllAttachedBugs != null
                && Bugfix.AllAttachedBugs.ContainsKey(bugfix);
        }
        // ------------------- urchins -------------------
        private void SpawnUrchins(Vector3 origin, Character opener)
        {
            // The hazard template is looked up by its run-setting type together with candidate
            // names, and a missing one skips the trap.
            var template = GetHazardTemplate(RunSettings.SETTINGTYPE.UrchinsInjurs,
                new[] { "Urchin", "Urchins", "SeaUrchin", "Hazard_Urchin" });
            if (template == null)
            {
                Logger.LogWarning("Urchins skipped — no Hazard_Urchins template in this biome (Shore).");
                return;
            }

            int count = Mathf.Max(1, Random.Range(S(urchinCountMin), S(urchinCountMax) + 1));
            // At the opener's feet, snapped onto the ground.
            Vector3 center = SnapToGround(GetFeetPosition(opener, origin));
            Log($"Urchins: template '{template.name}' count={count} feet={Fmt(center)}");

            int spawned = 0;
            for (int i = 0; i < count; i++)
            {
                Vector3 pos = SpreadAround(center, i, count, 2f);

                // The same 45f goes to the local clone and to the broadcast below, so sender and
                // receivers build the hazard with the same value; failed clones are skipped and
                // not counted.
                var go = CloneHazardAt(template, pos, Quaternion.identity, "Urchin", 45f);
                if (go == null) continue;

                // FireHazardFx runs on each placed urchin before it is broadcast.
                FireHazardFx(go, false);
                BroadcastCloneIfLocal(go, KindUrchin, pos, Quaternion.identity, opener, 45f, 0f, 0f);
                spawned++;
            }
            Log($"Urchins: spawned {spawned}/{count} at opener feet.");
        }
    }
}
