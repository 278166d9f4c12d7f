/*
 * Spawns flash plants, geysers and eruptions around the player who opened a piece of luggage, and
 * keeps the other clients in a Photon room in step through one custom event code. Every payload
 * starts with the same magic string, protocol number and sub-kind byte. Only the master client
 * sends clone-trap and host-settings events, and receivers rebuild each clone locally through
 * ApplyRemoteClone while _applyingRemoteClone is set, so those clones are not sent back out.
 * Eruptions use the scene spawner's RPC when it has a view; a separate timing event is then queued
 * on each receiver until a matching eruption object appears nearby. Room callbacks record which
 * peers have sent a mod event, resend host settings to new players and clear shared state when the
 * client leaves the room.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Realtime;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrappedLuggage
{
    public partial class TrappedLuggagePlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks, IMatchmakingCallbacks
    {
        // ---------------- FLASH PLANT ----------------
        private void SpawnFlashPlant(Vector3 origin, Character opener)
        {
            GameObject? tpl = FindFlashPlantTemplate();
            if (tpl == null)
            {
                Logger.LogWarning("Flash plant skipped — no Hazard_FlashPlant / BLIND AOE template loaded.");
                return;
            }
            // Random.Range with ints excludes its upper bound, so the +1 makes the configured
            // maximum reachable. For example, min 2 and max 4 gives 2, 3 or 4. Mathf.Max keeps at
            // least one plant even when both settings are 0.
            int count = Mathf.Max(1, UnityEngine.Random.Range(S(flashPlantCountMin), S(flashPlantCountMax) + 1));
            // All clones are placed around the opener's feet after they are snapped to the ground,
            // not around the raw origin.
            Vector3 feet = SnapToGround(GetFeetPosition(opener, origin));
            Log($"Flash plant: template '{tpl.name}' count={count} feet={Fmt(feet)}");
            int spawned = 0;
            for (int i = 0; i < count; i++)
            {
                // The index and total count go to SpreadAround so that each clone gets its own
                // spot around the feet.
                Vector3 p = SpreadAround(feet, i, count, 2f);
                // The 8f passed here is also sent as extra0 below, and ApplyRemoteClone falls back
                // to 8 when extra0 is not positive, so both sides use the same value.
                GameObject? go = CloneHazardAt(tpl, p, Quaternion.identity, "FlashPlant", 8f);
                // A failed clone is skipped and not counted. If one of three clones fails, the
                // final log reads "spawned 2/3".
                if (go == null) continue;
                FireHazardFx(go, explodeAoe: true);
                // No event is sent when the clone already has an assigned PhotonView ID or while a
                // remote clone is being applied, so a trap is never broadcast twice.
                BroadcastCloneIfLocal(go, KindFlashPlant, p, Quaternion.identity, opener, 8f);
                spawned++;
            }
            Log($"Flash plant: spawned {spawned}/{count}.");
        }

        // ---------------- GEYSER ----------------
        private void SpawnGeysers(Vector3 origin, Character opener)
        {
            GameObject? tpl = GetHazardTemplate((RunSettings.SETTINGTYPE)2000, new[] { "Geyser", "Geysers", "Hazard_Geyser" });
            if (tpl == null)
            {
                Logger.LogWarning("Geysers skipped — no Hazard_Geysers template loaded (Alpine assets not in memory).");
                return;
            }
            int count = Mathf.Max(1, UnityEngine.Random.Range(S(geyserCountMin), S(geyserCountMax) + 1));
            Vector3 ground = SnapToGround(GetFeetPosition(opener, origin));
            Log($"Geysers: template '{tpl.name}' count={count} ground={Fmt(ground)} knockback={S(geyserKnockbackMult):0.##} vertical={S(geyserVerticalKnockbackMult):0.##} speed={S(geyserParticleSpeedMult):0.##} range={S(geyserRangeMult):0.##}");
            int spawned = 0;
            for (int i = 0; i < count; i++)
            {
                Vector3 p = SpreadAround(ground, i, count, 2f);
                // The last argument is 0f here and also in the geyser case of ApplyRemoteClone, so
                // the host and the receivers build geysers the same way.
                GameObject? go = CloneHazardAt(tpl, p, Quaternion.identity, "Geyser", 0f);
                if (go == null) continue;
                // Tuning runs before FireHazardFx, so the AOE and particle values are already
                // scaled when the effect is triggered.
                ApplyGeyserTuning(go);
                FireHazardFx(go, explodeAoe: false);
                // No extra floats are sent for geysers, because each receiver runs
                // ApplyGeyserTuning on its own clone.
                BroadcastCloneIfLocal(go, KindGeyser, p, Quaternion.identity, opener);
                spawned++;
            }
            Log($"Geysers: spawned {spawned}/{count} and triggered.");
        }

        /// <summary>
        /// Multiplies the values on the clone in place, so calling it twice on the same object
        /// scales them twice. Knockback and vertical knockback are floored at 0, where 0 turns them
        /// off. Range and particle speed are floored at 0.05 so they can never reach zero or go
        /// negative. For example, an AOE knockback of 10 with a multiplier of 1.5 becomes 15.
        /// </summary>
        private void ApplyGeyserTuning(GameObject go)
        {
            if (go == null) return;
            float knock = Mathf.Max(0f, S(geyserKnockbackMult));
            float vert = Mathf.Max(0f, S(geyserVerticalKnockbackMult));
            float range = Mathf.Max(0.05f, S(geyserRangeMult));
            float speed = Mathf.Max(0.05f, S(geyserParticleSpeedMult));

            // Passing true also picks up components on inactive children, so parts that switch on
            // later are tuned as well.
            AOE[] aoes = go.GetComponentsInChildren<AOE>(true);
            for (int i = 0; i < aoes.Length; i++)
            {
                AOE a = aoes[i];
                if (a == null) continue;
                a.knockback *= knock;
                a.additionalVerticalKnockback *= vert;
                a.range *= range;
            }

            ParticleSystem[] systems = go.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++)
            {
                ParticleSystem ps = systems[i];
                if (ps == null) continue;
                // MainModule is a struct, but its property setters write straight through to the
                // particle system, so changing the local copy is enough.
                ParticleSystem.MainModule main = ps.main;
                main.startSpeedMultiplier *= speed;
            }

            Log($"{go.name}: geyser tuning knockback*{knock:0.##} vertical*{vert:0.##} range*{range:0.##} particleSpeed*{speed:0.##} aoes={aoes.Length} particles={systems.Length}");
        }

        // ---------------- ERUPTION ----------------
        private void SpawnEruption(Vector3 origin)
        {
            CacheEruptionPrefabs();
            // The cached prototype comes first. The scene spawner's own eruption field is used
            // only when nothing is cached.
            GameObject? proto = _eruptionProto;
            EruptionSpawner? spawner = FindEruptionSpawner();
            if (proto == null && spawner != null) proto = spawner.eruption;
            if (proto == null)
            {
                Logger.LogWarning("Eruption skipped — no eruption prefab cached (WilIsland catalog load did not find EruptionSpawner.eruption).");
                return;
            }
            Vector3 pos = SnapToGround(origin);
            // Uses the spawner's photonView property first and falls back to GetComponent. A view
            // counts as usable only when its ViewID is positive.
            PhotonView? spawnerView = spawner == null ? null : (spawner.photonView != null ? spawner.photonView : spawner.GetComponent<PhotonView>());
            bool orchestrated = spawnerView != null && spawnerView.ViewID > 0;
            // When the config entries are null, speed and skip default to 1. Configured values
            // below 1 are raised to 1.
            float speed = eruptionWindupSpeed != null ? Mathf.Max(1f, S(eruptionWindupSpeed)) : 1f;
            float skip = eruptionSkipAheadSeconds != null ? Mathf.Max(1f, S(eruptionSkipAheadSeconds)) : 1f;
            Log($"Eruption: prefab='{proto.name}' cached={_eruptionProto != null} canRpc={orchestrated} at {Fmt(pos)}");
            if (orchestrated)
            {
                // The RPC goes to all clients, including this one, and each client creates its own
                // eruption. The timing is therefore both sent to the others and queued locally, so
                // it is applied wherever the eruption appears.
                spawnerView!.RPC("RPCA_SpawnEruption", RpcTarget.All, pos);
                Log("Eruption: RPC RPCA_SpawnEruption sent to all clients.");
                BroadcastEruptionTiming(pos, speed, skip);
                QueueEruptionTiming(pos, speed, skip);
            }
            else
            {
                // Fallback when there is no networked spawner: the eruption is built locally and a
                // clone-trap event is sent with speed in extra0 and skip in extra1.
                // BroadcastCloneTrap sends nothing unless this client is the master.
                SpawnLocalEruption(pos, speed, skip);
                BroadcastCloneTrap(KindEruption, pos, Quaternion.LookRotation(Vector3.up), 0, speed, skip, 0f);
            }
        }

        /// <summary>Local instantiate of our cached eruption prefab (fallback path when the spawner RPC can't be used).</summary>
        private void SpawnLocalEruption(Vector3 pos, float speed, float skip)
        {
            // The prototype is resolved again because this method is also called from
            // ApplyRemoteClone on receivers, where SpawnEruption never ran.
            CacheEruptionPrefabs();
            GameObject? proto = _eruptionProto;
            if (proto == null)
            {
                EruptionSpawner? spawner = FindEruptionSpawner();
                if (spawner != null) proto = spawner.eruption;
            }
            if (proto == null)
            {
                Logger.LogWarning("Eruption skipped — no eruption prefab cached.");
                return;
            }
            GameObject erupter = UnityEngine.Object.Instantiate(proto, pos, Quaternion.LookRotation(Vector3.up));
            erupter.name = "Eruption_TrappedLuggage";
            // StripPhotonViews runs on the copy before it is activated, the same order that
            // CloneSceneTemplate uses.
            StripPhotonViews(erupter);
            erupter.SetActive(true);
            FireHazardFx(erupter, explodeAoe: false);
            ApplyEruptionTiming(erupter, speed, skip);
            Log($"Eruption: local instantiate '{erupter.name}' at {Fmt(erupter.transform.position)}");
        }

        /// <summary>
        /// Builds an 8-element payload: the three-field header, then x, y, z, speed and skip.
        /// OnEvent checks for at least 8 elements and reads indices 3 to 7. Returns false when not
        /// in a room or when the send throws.
        /// </summary>
        private bool BroadcastEruptionTiming(Vector3 pos, float speed, float skip)
        {
            if (!PhotonNetwork.InRoom) return false;
            object[] payload = new object[] { EruptionEventMagic, EruptionEventProtocol, SubEruptionTiming, pos.x, pos.y, pos.z, speed, skip };
            try
            {
                PhotonNetwork.RaiseEvent(EruptionEventCode, payload, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
                Log($"Eruption: timing event sent to others (speed={speed:0.##} skip={skip:0.##}s).");
                return true;
            }
            catch (Exception e)
            {
                Logger.LogWarning($"Eruption: timing event failed: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// All mod messages share EruptionEventCode, and events with any other code are ignored.
        /// The header is checked first: there must be at least 3 elements, the exact magic string
        /// and a matching protocol number.
        /// </summary>
        public void OnEvent(EventData photonEvent)
        {
            if (photonEvent == null || photonEvent.Code != EruptionEventCode) return;
            try
            {
                if (!(photonEvent.CustomData is object[] arr) || arr.Length < 3) return;
                string? magic = arr[0] as string;
                if (magic != EruptionEventMagic) return;
                int version = ToInt(arr[1]);
                if (version != EruptionEventProtocol) return;

                // The sender is recorded as a mod peer as soon as the header passes, before the
                // sub-kind is read, so even a presence event marks the peer.
                NotePeerHasMod(photonEvent.Sender);

                // Convert.ToByte accepts whatever boxed numeric type arrives. A value that cannot
                // be converted throws and is logged by the catch below.
                byte kind = Convert.ToByte(arr[2]);
                if (kind == SubPresence) return;
                if (kind == SubEruptionTiming)
                {
                    if (arr.Length < 8) return;
                    Vector3 pos = new Vector3(ToFloat(arr[3]), ToFloat(arr[4]), ToFloat(arr[5]));
                    // Speed and skip are raised to at least 1 again on receipt, whatever the
                    // sender put in the payload.
                    float speed = Mathf.Max(1f, ToFloat(arr[6]));
                    float skip = Mathf.Max(1f, ToFloat(arr[7]));
                    QueueEruptionTiming(pos, speed, skip);
                    return;
                }
                if (kind == SubHostSettings)
                {
                    // Host settings and clone traps are accepted only from the current master
                    // client. Dynamite messages are handled from any sender.
                    if (!IsFromMasterClient(photonEvent.Sender)) return;
                    ApplyHostSettingsSnapshot(arr);
                    return;
                }
                if (kind == SubCloneTrap)
                {
                    if (!IsFromMasterClient(photonEvent.Sender)) return;
                    ReceiveCloneTrap(arr);
                    return;
                }
                if (kind == SubDynamiteNoCook)
                {
                    ReceiveDynamiteNoCook(arr);
                    return;
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning($"Network event ignored: {e.Message}");
            }
        }

        /// <summary>
        /// Actor numbers of real players are positive, so 0 or negative senders never count as the
        /// master, even if the master's number were to match.
        /// </summary>
        private static bool IsFromMasterClient(int actorNumber)
        {
            Player? master = PhotonNetwork.MasterClient;
            return master != null && actorNumber > 0 && master.ActorNumber == actorNumber;
        }

        /// <summary>
        /// Looks at the object itself first, then at its children, including inactive ones. A
        /// ViewID of 0 means no network ID has been assigned.
        /// </summary>
        private static bool HasPhotonViewId(GameObject? go)
        {
            if (go == null) return false;
            PhotonView? view = go.GetComponent<PhotonView>() ?? go.GetComponentInChildren<PhotonView>(true);
            return view != null && view.ViewID > 0;
        }

        /// <summary>
        /// Prefers character.view, then photonView, then GetComponent. Returns 0 when there is no
        /// view, and receivers turn 0 into a null opener.
        /// </summary>
        private static int ViewIdOf(Character? character)
        {
            if (character == null) return 0;
            PhotonView? view = character.view != null ? character.view : (character.photonView ?? character.GetComponent<PhotonView>());
            return view != null ? view.ViewID : 0;
        }

        private static Character? CharacterFromViewId(int viewId)
        {
            // Non-positive IDs are never looked up. The Character is searched on the view's object
            // first and then on its parents.
            if (viewId <= 0) return null;
            PhotonView? view = PhotonView.Find(viewId);
            if (view == null) return null;
            return view.GetComponent<Character>() ?? view.GetComponentInParent<Character>();
        }

        private void BroadcastCloneIfLocal(GameObject? go, byte kind, Vector3 pos, Quaternion rot, Character? opener, float extra0 = 0f, float extra1 = 0f, float extra2 = 0f)
        {
            // A clone with a live view ID is already networked, and a clone made while applying a
            // remote event came from the host, so neither is sent.
            if (_applyingRemoteClone || HasPhotonViewId(go)) return;
            BroadcastCloneTrap(kind, pos, rot, ViewIdOf(opener), extra0, extra1, extra2);
        }

        private void BroadcastCloneTrap(byte kind, Vector3 pos, Quaternion rot, int openerViewId, float extra0 = 0f, float extra1 = 0f, float extra2 = 0f)
        {
            // Only the master, while in a room and not applying a remote clone, sends clone-trap
            // events. Everywhere else this call does nothing.
            if (_applyingRemoteClone || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            // The payload has 15 elements: the header, kind, position (3), rotation (4), opener
            // view ID and three extra floats. ReceiveCloneTrap requires 15 elements and reads them
            // at the same indices.
            object[] payload = new object[] { EruptionEventMagic, EruptionEventProtocol, SubCloneTrap, kind, pos.x, pos.y, pos.z, rot.x, rot.y, rot.z, rot.w, openerViewId, extra0, extra1, extra2 };
            try
            {
                PhotonNetwork.RaiseEvent(EruptionEventCode, payload, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
                Log($"Clone trap kind={kind} sent to others at {Fmt(pos)}");
            }
            catch (Exception e)
            {
                Logger.LogWarning($"Clone trap event failed: {e.Message}");
            }
        }

        private void ReceiveCloneTrap(object[] arr)
        {
            // The master ignores clone events because it spawned the original trap itself.
            if (PhotonNetwork.IsMasterClient || arr == null || arr.Length < 15) return;
            byte kind = Convert.ToByte(arr[3]);
            Vector3 pos = new Vector3(ToFloat(arr[4]), ToFloat(arr[5]), ToFloat(arr[6]));
            Quaternion rot = new Quaternion(ToFloat(arr[7]), ToFloat(arr[8]), ToFloat(arr[9]), ToFloat(arr[10]));
            Character? opener = CharacterFromViewId(ToInt(arr[11]));
            float extra0 = ToFloat(arr[12]);
            float extra1 = ToFloat(arr[13]);
            float extra2 = ToFloat(arr[14]);
            // The flag is set only around the apply step and cleared in finally, so a failing
            // clone cannot leave later local spawns unable to broadcast.
            _applyingRemoteClone = true;
            try
            {
                ApplyRemoteClone(kind, pos, rot, opener, extra0, extra1, extra2);
            }
            catch (Exception e)
            {
                Logger.LogWarning($"Remote clone kind={kind} failed: {e.Message}");
            }
            finally
            {
                _applyingRemoteClone = false;
            }
        }

        /// <summary>
        /// Each kind is rebuilt with the receiver's own prototypes. When extra0 is not positive,
        /// the lifetime-like extras fall back to defaults: urchin 45, flash plant 8, ghosts 10,
        /// raven particles 8. Spike, jellyfish and tumbleweed clones fall back to copying a scene
        /// instance when no cached prototype exists.
        /// </summary>
        private void ApplyRemoteClone(byte kind, Vector3 pos, Quaternion rot, Character? opener, float extra0, float extra1, float extra2)
        {
            switch (kind)
            {
                case KindSpider:
                    ArmSpider(CloneLocalProp("spider", pos, rot), opener);
                    break;
                case KindFlytrap:
                    PlaceFlytrap(CloneLocalProp("flytrap", pos, rot), pos);
                    break;
                case KindCondor:
                    ArmCondor(CloneLocalProp("condor", pos, rot), opener, new Vector3(extra0, extra1, extra2));
                    break;
                case KindRaven:
                    ArmRaven(CloneLocalProp("voicethief", pos, rot), pos, rot);
                    break;
                case KindSpike:
                    ArmSpikeTrap(CloneLocalProp("spiketrap", pos, rot) ?? CloneSceneTemplate<Peak.SpikeTrap>(pos, rot), pos);
                    break;
                case KindJellyfish:
                    ArmJellyfish(CloneLocalProp("jellyfish", pos, rot) ?? CloneSceneTemplate<SlipperyJellyfish>(pos, rot), opener, pos);
                    break;
                case KindUrchin:
                {
                    GameObject? urchin = CloneHazardAt(GetHazardTemplate((RunSettings.SETTINGTYPE)1100, new[] { "Urchin" }), pos, rot, "Urchin", extra0 > 0f ? extra0 : 45f);
                    FireHazardFx(urchin, explodeAoe: false);
                    break;
                }
                case KindFlashPlant:
                {
                    GameObject? flash = CloneHazardAt(FindFlashPlantTemplate(), pos, rot, "FlashPlant", extra0 > 0f ? extra0 : 8f);
                    FireHazardFx(flash, explodeAoe: true);
                    break;
                }
                case KindGeyser:
                {
                    GameObject? geyser = CloneHazardAt(GetHazardTemplate((RunSettings.SETTINGTYPE)2000, new[] { "Geyser" }), pos, rot, "Geyser", 0f);
                    ApplyGeyserTuning(geyser);
                    FireHazardFx(geyser, explodeAoe: false);
                    break;
                }
                case KindExploShroom:
                    SpawnOneMushroomCloud(FindExploShroomTemplate(), pos, "Exploshroom");
                    break;
                case KindPoisonShroom:
                    SpawnOneMushroomCloud(FindPoisonShroomTemplate(), pos, "Poison shroom");
                    break;
                case KindAntiSphere:
                    SpawnAntiSphereAt(pos, opener);
                    break;
                case KindEruption:
                    SpawnLocalEruption(pos, Mathf.Max(1f, extra0), Mathf.Max(1f, extra1));
                    break;
                case KindGhostVfx:
                    BurstSceneVfx(new[] { "ghosts" }, pos, extra0 > 0f ? extra0 : 10f, "Fog ghosts", pinToSpawnPos: true);
                    break;
                case KindRavenVfx:
                    BurstSceneVfx(new[] { "Raven Particles" }, pos, extra0 > 0f ? extra0 : 8f, "Raven particles", pinToSpawnPos: false);
                    break;
                case KindTrickLuggage:
                    ApplyTrickLuggageAt(FindLuggageNear(pos), pos);
                    break;
                case KindTumbleweed:
                    ArmTumbleweed(CloneLocalProp("tumbleweed", pos, rot) ?? CloneSceneTemplate<TumbleWeed>(pos, rot), opener, pos);
                    break;
                case KindGhostBall:
                    ArmGhostBall(CloneLocalProp("ghostball", pos, rot), opener, pos, rot);
                    break;
                case KindArrows:
                    // extra0 is rounded to a whole count with a minimum of one, so 2.6 gives 3
                    // arrows and 0 gives 1.
                    StickArrowsOnOwner(opener, Mathf.Max(1, Mathf.RoundToInt(extra0)));
                    break;
                case KindThornsStatus:
                    // The thorns count is rounded the same way but may be 0.
                    ApplyThornsOnOwner(opener, Mathf.Max(0, Mathf.RoundToInt(extra0)));
                    break;
                default:
                    Logger.LogWarning($"Remote clone ignored unknown kind={kind}");
                    break;
            }
        }

        /// <summary>
        /// Returns null and logs a warning when this client has no cached prototype for the key.
        /// Callers pass that null on to their Arm or Place method.
        /// </summary>
        private GameObject? CloneLocalProp(string cacheKey, Vector3 pos, Quaternion rot)
        {
            GameObject? clone = CloneCachedProto(cacheKey, pos, rot);
            if (clone == null) Logger.LogWarning($"Remote clone skipped — no '{cacheKey}' proto on this client.");
            return clone;
        }

        /// <summary>
        /// Copies a live scene instance of T rather than a prefab. Returns null when no instance is
        /// found. The pose is set again after the copy is activated.
        /// </summary>
        private GameObject? CloneSceneTemplate<T>(Vector3 pos, Quaternion rot) where T : Component
        {
            T? template = FindSceneTemplate<T>();
            if (template == null) return null;
            GameObject clone = UnityEngine.Object.Instantiate(template.gameObject, pos, rot);
            clone.name = typeof(T).Name + "_TrappedLuggage";
            StripPhotonViews(clone);
            clone.SetActive(true);
            clone.transform.SetPositionAndRotation(pos, rot);
            return clone;
        }

        /// <summary>
        /// Returns the nearest luggage strictly closer than 2.5 units, or null. For example, with
        /// luggage at distances 1.0 and 2.0, the one at 1.0 is chosen.
        /// </summary>
        private static Luggage? FindLuggageNear(Vector3 pos)
        {
            if (Luggage.ALL_LUGGAGE == null) return null;
            Luggage? best = null;
            float bestDist = 2.5f;
            for (int i = 0; i < Luggage.ALL_LUGGAGE.Count; i++)
            {
                Luggage luggage = Luggage.ALL_LUGGAGE[i];
                if (luggage == null || luggage.transform == null) continue;
                float dist = Vector3.Distance(luggage.transform.position, pos);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = luggage;
                }
            }
            return best;
        }

        // ---------------- HOST SETTINGS / PRESENCE ----------------
        private void ApplyHostSettingsSnapshot(object[] arr)
        {
            // The master keeps its own config and ignores snapshots.
            if (PhotonNetwork.IsMasterClient) return;
            // The dictionary is cleared first, so keys missing from the new snapshot do not
            // survive from an older one.
            _hostSettings.Clear();
            // Key/value pairs start after the 3-element header. A trailing unpaired element is
            // dropped: with 8 elements, the pairs are at 3/4 and 5/6 and element 7 is ignored.
            // Empty keys are skipped, and a repeated key keeps its last value.
            for (int i = 3; i + 1 < arr.Length; i += 2)
            {
                string? key = arr[i] as string;
                if (string.IsNullOrEmpty(key)) continue;
                _hostSettings[key!] = arr[i + 1];
            }
            _haveHostSettings = _hostSettings.Count > 0;
            Log($"Using host settings ({_hostSettings.Count} values). Local cfg is ignored while you are a client.");
            // Replies with presence so the master records this client as having the mod.
            BroadcastPresence();
        }

        private void BroadcastHostSettings()
        {
            BroadcastHostSettingsTo(-1);
        }

        /// <summary>
        /// An actorNumber of 0 or less sends to all other players. A positive number sends only to
        /// that actor. Only the master sends.
        /// </summary>
        private void BroadcastHostSettingsTo(int actorNumber)
        {
            if (!PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom) return;
            // The capacity holds two slots per synced entry plus the header. Each entry adds its
            // ConfigKey followed by its boxed value, the layout ApplyHostSettingsSnapshot reads
            // back.
            List<object> payload = new List<object>(_syncedConfig.Count * 2 + 3) { EruptionEventMagic, EruptionEventProtocol, SubHostSettings };
            for (int i = 0; i < _syncedConfig.Count; i++)
            {
                ConfigEntryBase entry = _syncedConfig[i];
                if (entry == null) continue;
                payload.Add(ConfigKey(entry));
                payload.Add(entry.BoxedValue);
            }
            RaiseEventOptions options = actorNumber <= 0
                ? new RaiseEventOptions { Receivers = ReceiverGroup.Others }
                : new RaiseEventOptions { TargetActors = new[] { actorNumber } };
            try
            {
                PhotonNetwork.RaiseEvent(EruptionEventCode, payload.ToArray(), options, SendOptions.SendReliable);
                // The logged count is _syncedConfig.Count, which includes any null entries that
                // were skipped.
                Log($"Host settings sent ({_syncedConfig.Count} values)" + (actorNumber > 0 ? $" to actor {actorNumber}." : "."));
            }
            catch (Exception e)
            {
                Logger.LogWarning($"Host settings send failed: {e.Message}");
            }
        }

        /// <summary>
        /// The local player always counts as having the mod. Other players count only after one of
        /// their events has passed the header check and until they leave.
        /// </summary>
        internal bool PlayerHasMod(Player player)
        {
            if (player == null) return false;
            if (player.IsLocal) return true;
            return _peersWithMod.Contains(player.ActorNumber);
        }

        private void NotePeerHasMod(int actorNumber)
        {
            // Non-positive actor numbers and the local player's own number are never added to the
            // set.
            if (actorNumber <= 0) return;
            if (PhotonNetwork.LocalPlayer != null && actorNumber == PhotonNetwork.LocalPlayer.ActorNumber) return;
            _peersWithMod.Add(actorNumber);
        }

        private void BroadcastPresence()
        {
            if (!PhotonNetwork.InRoom) return;
            // Presence is just the header. Receivers record the sender and return without doing
            // anything else.
            object[] payload = new object[] { EruptionEventMagic, EruptionEventProtocol, SubPresence };
            try
            {
                PhotonNetwork.RaiseEvent(EruptionEventCode, payload, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            }
            catch (Exception e)
            {
                Logger.LogWarning($"Presence send failed: {e.Message}");
            }
        }

        // ---------------- ROSTER HOTKEY ----------------
        internal string RosterHotkeyLabel()
        {
            // When the config entries are null, the defaults are Backslash with LeftControl, and
            // the modifier counts as enabled.
            KeyCode key = rosterMenuKey != null ? rosterMenuKey.Value : KeyCode.Backslash;
            bool useModifier = rosterMenuUseModifier == null || rosterMenuUseModifier.Value;
            KeyCode modifier = rosterMenuModifier != null ? rosterMenuModifier.Value : KeyCode.LeftControl;
            if (!useModifier || modifier == KeyCode.None) return PrettyKey(key);
            return PrettyKey(modifier) + "+" + PrettyKey(key);
        }

        /// <summary>
        /// A key of None turns the hotkey off. GetKeyDown is true only on the frame the key goes
        /// down, so the modifier has to be held first. For Ctrl, Alt and Shift, either the left or
        /// the right key counts, whichever side was configured. Any other modifier must be held
        /// exactly as set.
        /// </summary>
        private bool IsRosterHotkeyDown()
        {
            KeyCode key = rosterMenuKey != null ? rosterMenuKey.Value : KeyCode.Backslash;
            if (key == KeyCode.None) return false;
            bool useModifier = rosterMenuUseModifier == null || rosterMenuUseModifier.Value;
            KeyCode modifier = rosterMenuModifier != null ? rosterMenuModifier.Value : KeyCode.LeftControl;
            if (!useModifier || modifier == KeyCode.None) return Input.GetKeyDown(key);
            bool held = Input.GetKey(modifier);
            if (modifier == KeyCode.LeftControl || modifier == KeyCode.RightControl)
                held = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            else if (modifier == KeyCode.LeftAlt || modifier == KeyCode.RightAlt)
                held = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            else if (modifier == KeyCode.LeftShift || modifier == KeyCode.RightShift)
                held = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            return held && Input.GetKeyDown(key);
        }

        /// <summary>
        /// Both sides of Ctrl, Alt and Shift give the same label. Keys not listed use their enum
        /// name.
        /// </summary>
        internal static string PrettyKey(KeyCode key)
        {
            switch (key)
            {
                case KeyCode.None:
                    return "None";
                case KeyCode.Backslash:
                    return "\\";
                case KeyCode.RightControl:
                case KeyCode.LeftControl:
                    return "Ctrl";
                case KeyCode.RightAlt:
                case KeyCode.LeftAlt:
                    return "Alt";
                case KeyCode.RightShift:
                case KeyCode.LeftShift:
                    return "Shift";
            }
            return key.ToString();
        }

        // ---------------- ROOM CALLBACKS ----------------
        public void OnPlayerEnteredRoom(Player newPlayer)
        {
            // Every client calls this, but BroadcastHostSettingsTo returns unless this client is
            // the master, so only the host sends settings to the newcomer. Presence goes out from
            // every mod client so the newcomer learns who has the mod.
            if (newPlayer != null) BroadcastHostSettingsTo(newPlayer.ActorNumber);
            BroadcastPresence();
        }

        public void OnPlayerLeftRoom(Player otherPlayer)
        {
            // A departed player's actor number is removed so PlayerHasMod stops reporting it.
            if (otherPlayer != null) _peersWithMod.Remove(otherPlayer.ActorNumber);
        }

        public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
        {
        }

        public void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps)
        {
        }

        public void OnMasterClientSwitched(Player newMasterClient)
        {
            // A client that has just become master drops the snapshot it received and pushes its
            // own config to everyone.
            if (PhotonNetwork.IsMasterClient)
            {
                _haveHostSettings = false;
                _hostSettings.Clear();
                BroadcastHostSettings();
            }
        }

        public void OnFriendListUpdate(List<FriendInfo> friendList)
        {
        }

        public void OnCreatedRoom()
        {
        }

        public void OnCreateRoomFailed(short returnCode, string message)
        {
        }

        public void OnJoinedRoom()
        {
            // On joining, prefab registration runs first, then presence is sent, then the master
            // clears any old snapshot and sends its settings.
            RegisterNetworkedTrapPrefabs();
            BroadcastPresence();
            if (PhotonNetwork.IsMasterClient)
            {
                _haveHostSettings = false;
                _hostSettings.Clear();
                BroadcastHostSettings();
            }
        }

        public void OnJoinRoomFailed(short returnCode, string message)
        {
        }

        public void OnJoinRandomFailed(short returnCode, string message)
        {
        }

        public void OnLeftRoom()
        {
            // Leaving clears host settings and the peer set, so the next room starts from local
            // config with no known mod peers.
            _haveHostSettings = false;
            _hostSettings.Clear();
            _peersWithMod.Clear();
            ModRosterMenu.Close();
        }

        private static int ToInt(object value)
        {
            // Convert handles whichever boxed numeric type Photon delivers. Values that cannot be
            // converted throw, and OnEvent catches that.
            return Convert.ToInt32(value);
        }

        private static float ToFloat(object value)
        {
            return Convert.ToSingle(value);
        }

        // ---------------- ERUPTION TIMING ----------------
        internal void QueueEruptionTiming(Vector3 pos, float speed, float skip)
        {
            // Each pending timing expires 5 seconds of unscaled time after it is queued. If no
            // eruption is found nearby yet, a coroutine is started with 30 as its argument to keep
            // trying.
            speed = Mathf.Max(1f, speed);
            skip = Mathf.Max(1f, skip);
            PruneExpiredEruptionTunes();
            _pendingEruptionTunes.Add(new EruptionTune { Pos = pos, Speed = speed, Skip = skip, Expires = Time.unscaledTime + 5f });
            if (!TryApplyPendingEruptionTiming(pos)) StartCoroutine(WaitAndApplyEruptionTiming(pos, 30));
        }

        /// <summary>
        /// Succeeds only when there is both a queued timing within range and an eruption near the
        /// position. The timing is removed only once it has been applied, so each queued timing
        /// affects one eruption.
        /// </summary>
        internal bool TryApplyPendingEruptionTiming(Vector3 pos)
        {
            PruneExpiredEruptionTunes();
            int index = FindEruptionTuneIndex(pos);
            if (index < 0) return false;
            GameObject? eruption = FindEruptionNear(pos);
            if (eruption == null) return false;
            EruptionTune tune = _pendingEruptionTunes[index];
            _pendingEruptionTunes.RemoveAt(index);
            ApplyEruptionTiming(eruption, tune.Speed, tune.Skip);
            return true;
        }

        private int FindEruptionTuneIndex(Vector3 pos)
        {
            int best = -1;
            // Matches must be strictly closer than 4 units, and the closest one wins. For example,
            // with timings at distances 1 and 3, index of the 1-unit entry is returned, and -1 is
            // returned when none is in range.
            float bestDist = 4f;
            for (int i = 0; i < _pendingEruptionTunes.Count; i++)
            {
                float dist = Vector3.Distance(_pendingEruptionTunes[i].Pos, pos);
                if (dist >= bestDist) continue;
                bestDist = dist;
                best = i;
            }
            return best;
        }

        private void PruneExpiredEruptionTunes()
        {
            float now = Time.unscaledTime;
            // The loop runs backwards so RemoveAt does not shift entries that have not been
            // checked yet. An entry expires once its time is at or before now.
            for (int i = _pendingEruptionTunes.Count - 1; i >= 0; i--)
            {
                if (_pendingEruptionTunes[i].Expires <= now) _pendingEruptionTunes.RemoveAt(i);
            }
        }
    }
}
