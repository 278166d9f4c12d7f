/*
 * Drives trap effects fired from opened luggage: a fixed-step mover for a condor simulated on this
 * client, and spawners that create tornadoes, mushroom zombies, a ghost ball, a spider, flytraps,
 * spike traps, and thorns with optional cactus balls around an origin point or the opener
 * character. Each spawner tries a list of prefab seed names, where a resolved name found earlier
 * goes first, then arms the new object by setting fields on its game component. Ghost ball, spider
 * and spike trap behaviour continues in coroutines started on this plugin, and these re-check
 * their captured objects after yielding because the objects can be destroyed meanwhile. Ghost
 * ball, spider, flytrap and spike trap spawns are then passed to BroadcastCloneIfLocal with a kind
 * tag, and thorns go through BroadcastCloneTrap.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Peak;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using PhotonHashtable = ExitGames.Client.Photon.Hashtable;

namespace TrappedLuggage
{
    public partial class TrappedLuggagePlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks, IMatchmakingCallbacks
    {
        // ------------------------------------------------------------------
        // Condor — local fixed-step movement
        // ------------------------------------------------------------------
        internal static void RunLocalCondorFixed(Condor c)
        {
            // Runs one physics step of the condor's state machine. Each branch computes a target
            // position pos, which is applied once through rb.MovePosition at the end, and _lastPos
            // keeps the position from before the step. Nothing happens when the condor or its
            // rigidbody is missing.
            if (c == null || c.rb == null) return;
            c._lastPos = c.rb.position;
            Vector3 pos = c.rb.position;
            float t = c.time;
            // While looping, the condor sits directly on the loop path for the current time t.
            if (c._state == Condor.CondorState.DoingLoop)
            {
                pos = c.GetPosition(t);
                c.Rotate(pos, 5f);
            }
            else if (c._state == Condor.CondorState.SwoopingDown)
            {
                // A swoop with no target falls back to returning to the loop, and no other
                // movement happens this step.
                if (c._targetChar == null)
                {
                    c._state = Condor.CondorState.ReturningToLoop;
                }
                else
                {
                    // p is swoop progress from 0 to 1, and the divisor is floored at 0.05 so a
                    // zero swoopTime cannot divide by zero. For example, _currentSwoopTime 0.5
                    // with swoopTime 2 gives p = 0.25. _currentSwoopTime is only read here.
                    float p = c._currentSwoopTime / Mathf.Max(0.05f, c.swoopTime);
                    // The swoop target follows the victim's head with a weight that fades as the
                    // swoop advances: Clamp01(1 - 2p) is 1 at p = 0, 0.5 at p = 0.25 and 0 from p
                    // = 0.5 on, so the target is frozen for the second half. With a 0.02 s step at
                    // p = 0.25 the weight is 0.02 * 0.5 * 4 = 0.04.
                    c._swoopTarget = Vector3.Lerp(c._swoopTarget, c._targetChar.Head, Time.fixedDeltaTime * Mathf.Clamp01(1f - p * 2f) * 4f);
                    // The horizontal point runs from the initial swoop position to the target with
                    // parameter 2p and no clamping. It reaches the target at p = 0.5 and at p = 1
                    // has carried on an equal distance past it.
                    Vector2 flat = Vector2.LerpUnclamped(
                        new Vector2(c._initialSwoopPos.x, c._initialSwoopPos.z),
                        new Vector2(c._swoopTarget.x, c._swoopTarget.z),
                        p * 2f);
                    Vector3 circle = c.GetPosition(t);
                    // Height comes from the loop path, and the body eases toward the combined
                    // point at a rate of fixedDeltaTime * 4 rather than jumping there.
                    pos = Vector3.Lerp(pos, new Vector3(flat.x, circle.y, flat.y), Time.fixedDeltaTime * 4f);
                    c.Rotate(pos, 5f);
                    // The swoop ends with GiveUp once progress reaches 1 without a grab.
                    if (p >= 1f) c.GiveUp();
                }
            }
            else if (c._state == Condor.CondorState.BringingToNest)
            {
                // Losing the nest while carrying releases the victim. Losing the victim only sends
                // the condor back to the loop.
                if (c._targetChar == null || c.nest == null)
                {
                    if (c._targetChar != null) c.LetGo();
                    else c._state = Condor.CondorState.ReturningToLoop;
                }
                else
                {
                    // Carry time raises the speed argument to 1 + 0.2 per second carried, so after
                    // 5 seconds it is 2.
                    c._timeCarrying += Time.fixedDeltaTime;
                    // At or above nest height the condor heads for a point nestDropHeight above
                    // the nest. Below it, the condor climbs straight up at moveToNestSpeed units
                    // per second.
                    if (c.transform.position.y >= c.nest.transform.position.y)
                        pos = c.RotateAndMoveTo(c.nest.transform.position + Vector3.up * c.nestDropHeight, 1f, 1f + c._timeCarrying * 0.2f);
                    else
                        pos = c.transform.position + Vector3.up * (Time.fixedDeltaTime * c.moveToNestSpeed);
                    // The release is checked against the transform position from before this
                    // step's move. It happens when the condor is within nestDropDistance of the
                    // nest horizontally, or when more than carryTime has passed on c.time since
                    // _carryStartTime. Otherwise the victim is pulled along every step.
                    if (HelperFunctions.FlatDistance(c.transform.position, c.nest.transform.position) < c.nestDropDistance || t - c._carryStartTime > c.carryTime)
                        c.LetGo();
                    else
                        c.PullCharacter();
                }
            }
            else if (c._state == Condor.CondorState.ReturningToLoop)
            {
                // The return speed grows by 0.25 per second. Vector3.Lerp clamps its factor (speed
                // - 1) * 0.2 to the range 0 to 1, so there is no movement until the speed passes
                // 1, and at speed 2 each step moves a fifth of the remaining gap. The factor is
                // not scaled by the step time.
                c._returnToLoopSpeed += Time.fixedDeltaTime * 0.25f;
                Vector3 back = c.GetPosition(t);
                pos = Vector3.Lerp(pos, back, (c._returnToLoopSpeed - 1f) * 0.2f);
                c.Rotate(pos, 5f);
                // Within returnToLoopDistance of the loop point horizontally, the condor resumes
                // looping and the Flap animation flag is cleared.
                if (HelperFunctions.FlatDistance(c.transform.position, back) < c.returnToLoopDistance)
                {
                    c._state = Condor.CondorState.DoingLoop;
                    if (c.anim != null) c.anim.SetBool("Flap", false);
                }
            }
            c.rb.MovePosition(pos);
        }

        // ------------------------------------------------------------------
        // Traps
        // ------------------------------------------------------------------
        private void SpawnTornado(Vector3 origin)
        {
            // The init view is looked up first because each tornado's RPCA_InitTornado RPC carries
            // that view's ViewID.
            EnsureTornadoInitView();
            PendingTornadoLifetime = S<float>(tornadoLifetime);
            // Random.Range with ints excludes its upper bound, hence the + 1, and the count is
            // floored at 1. For example, min 1 and max 3 yields 1, 2 or 3 tornadoes.
            int n = Mathf.Max(1, UnityEngine.Random.Range(S<int>(tornadoCountMin), S<int>(tornadoCountMax) + 1));
            int spawned = 0;
            for (int i = 0; i < n; i++)
            {
                // Tornadoes are spread 2 units apart around a point 2 units above the origin.
                Vector3 pos = SpreadAround(origin + Vector3.up * 2f, i, n, spacing: 2f);
                GameObject go = TryInstantiate("tornado", new string[] { "Tornado" }, pos, Quaternion.identity);
                if (go == null) continue;
                var pv = go.GetComponent<PhotonView>();
                // The ViewID is recorded in OurTornadoViewIds before the tornado is initialised.
                if (pv != null) OurTornadoViewIds.Add(pv.ViewID);
                var tornado = go.GetComponent<Tornado>();
                if (tornado != null) tornado.lifeTime = S<float>(tornadoLifetime);
                // The init RPC is sent to all clients only when both the init view and the
                // tornado's own view exist. Without them the tornado gets only its local lifeTime.
                if (_tornadoInitView != null && pv != null)
                    pv.RPC(nameof(Tornado.RPCA_InitTornado), RpcTarget.All, _tornadoInitView.ViewID);
                spawned++;
                Log($"Tornado[{i + 1}/{n}] spawned '{go.name}' lifetime={S<float>(tornadoLifetime):0.##}s at {Fmt(go.transform.position)}");
            }
            // The warning fires only when every attempt in the loop failed.
            if (spawned == 0) Logger.LogWarning("Tornado spawn failed — Photon Tornado prefab and cached proto both missing.");
        }

        // Finds the PhotonView that spawned tornadoes are initialised with,
        // including inactive objects.
        private void EnsureTornadoInitView()
        {
            // The result is cached, so the scene search runs only until a view is found. A failed
            // search leaves it null and repeats on the next call.
            if (_tornadoInitView != null) return;
            TornadoSpawner s = UnityEngine.Object.FindFirstObjectByType<TornadoSpawner>();
            if (s != null)
            {
                // The PhotonView component on the spawner object is preferred, with the spawner's
                // view field as the fallback.
                _tornadoInitView = s.GetComponent<PhotonView>() ?? s.view;
                if (_tornadoInitView != null) return;
            }
            // The fallback scans every PhotonView, inactive ones included, and takes the first
            // whose transform has a direct child named TornadoPoints. With
            // FindObjectsSortMode.None the order between several matches is unspecified.
            PhotonView[] all = UnityEngine.Object.FindObjectsByType<PhotonView>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < all.Length; i++)
            {
                PhotonView pv = all[i];
                if (pv == null) continue;
                if (pv.transform.Find("TornadoPoints") != null) { _tornadoInitView = pv; return; }
            }
        }

        /// <summary>
        /// Spawns a random number of mushroom zombies near the origin, wakes each one at once and,
        /// when there is an opener, sets that opener as its target.
        /// </summary>
        private void SpawnZombies(Vector3 origin, Character opener)
        {
            ResolveZombiePrefab();
            // A name resolved from the scene's spawner is tried first, ahead of the fixed seed
            // names.
            string[] seeds = string.IsNullOrEmpty(_resolvedZombiePrefab)
                ? new string[] { "MushroomZombie", "MushroomZombie_Player", "0_Items/MushroomZombie" }
                : new string[] { _resolvedZombiePrefab, "MushroomZombie", "MushroomZombie_Player" };
            // The upper bound is made inclusive, but unlike the tornado count there is no floor,
            // so a minimum of 0 can spawn none.
            int n = UnityEngine.Random.Range(S<int>(zombieCountMin), S<int>(zombieCountMax) + 1);
            for (int i = 0; i < n; i++)
            {
                Vector3 pos = RandomOffset(origin, 2.5f, 0.5f);
                GameObject go = TryInstantiate("zombie", seeds, pos, UnityEngine.Random.rotation);
                if (go == null) continue;
                // After the first success the name that worked is copied from _prefabCache under
                // "zombie", so later calls try it first.
                if (string.IsNullOrEmpty(_resolvedZombiePrefab) && _prefabCache.TryGetValue("zombie", out string foundZombie) && !string.IsNullOrEmpty(foundZombie))
                    _resolvedZombiePrefab = foundZombie;
                var pv = go.GetComponent<PhotonView>();
                // The ViewID is recorded even if the object lacks a MushroomZombie component and
                // is skipped below.
                if (pv != null) OurZombieViewIds.Add(pv.ViewID);
                var zombie = go.GetComponent<MushroomZombie>();
                if (zombie == null) continue;
                // The wake-up delay is cleared before WakeUpFromSleep runs, and timeSpentWakingUp
                // is set only after waking and targeting.
                zombie.initialWakeUpTime = 0f;
                zombie.lifetime = S<float>(zombieLifetime);
                zombie.WakeUpFromSleep();
                if (opener != null) zombie.SetCurrentTarget(opener, S<float>(zombieChaseTime));
                zombie.timeSpentWakingUp = 999f;
            }
        }

        // Remembers the zombie prefab name from the scene's zombie spawner.
        private void ResolveZombiePrefab()
        {
            // Runs once per resolved name. When the scene has no spawner or prefab, the name stays
            // empty and the fixed seeds are used.
            if (!string.IsNullOrEmpty(_resolvedZombiePrefab)) return;
            MushroomZombieSpawner ms = UnityEngine.Object.FindFirstObjectByType<MushroomZombieSpawner>();
            if (ms != null && ms.mushroomZombiePrefab != null)
                _resolvedZombiePrefab = ms.mushroomZombiePrefab.gameObject.name;
        }

        // Waits the configured delay, then spawns the ghost ball.
        private IEnumerator SpawnGhostBallDelayed(Vector3 origin, Character opener)
        {
            // Negative delays clamp to 0, and a zero delay skips the wait, so the ball spawns in
            // the frame the coroutine starts.
            float delay = Mathf.Max(0f, S<float>(ghostBallDelay));
            if (delay > 0f) { Log($"Ghost incoming in {delay:0.##}s..."); yield return new WaitForSeconds(delay); }
            SpawnGhostBall(origin, opener);
        }

        /// <summary>
        /// Places the ghost ball at a distance along the opener's flat look direction, turns it to
        /// face the opener, then arms and broadcasts it. Without an opener it appears straight
        /// above the origin with no rotation.
        /// </summary>
        private void SpawnGhostBall(Vector3 origin, Character opener)
        {
            ResolveGhostPrefab();
            string[] seeds = string.IsNullOrEmpty(_resolvedGhostPrefab)
                ? new string[] { "GhostBall" }
                : new string[] { _resolvedGhostPrefab, "GhostBall" };
            // Default spawn point for a missing opener, at least 0.5 above the origin.
            Vector3 spawnPos = origin + Vector3.up * Mathf.Max(0.5f, S<float>(ghostSpawnHeight));
            if (opener != null)
            {
                // The direction falls back from the flat look direction to the transform forward
                // and then to world forward. Each step is flattened, and a squared length under
                // 0.01, meaning a length under 0.1, counts as unusable.
                Vector3 away = opener.data != null ? opener.data.lookDirection_Flat : opener.transform.forward;
                away.y = 0f;
                if (away.sqrMagnitude < 0.01f) away = opener.transform.forward;
                away.y = 0f;
                if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
                away.Normalize();
                // Distance is floored at 6 m: a setting of 3 gives 6 and a setting of 10 gives 10.
                float dist = Mathf.Max(6f, S<float>(ghostSpawnDistance));
                float h = Mathf.Max(0.5f, S<float>(ghostSpawnHeight));
                // Example: opener centre (0,1,0), away (1,0,0), dist 6 and h 2 give a spawn point
                // of (6,3,0).
                spawnPos = opener.Center + away * dist + Vector3.up * h;
            }
            Quaternion face = Quaternion.identity;
            if (opener != null)
            {
                // Only yaw is used, and when the opener is almost straight below, the rotation
                // stays at identity.
                Vector3 toward = opener.Center - spawnPos;
                toward.y = 0f;
                if (toward.sqrMagnitude > 0.01f) face = Quaternion.LookRotation(toward.normalized, Vector3.up);
            }
            GameObject go = TryInstantiate("ghostball", seeds, spawnPos, face);
            // If no prefab could be instantiated, the scene's GhostBallSpawner is forced to spawn
            // instead. That ball is neither armed nor broadcast here.
            if (go == null)
            {
                if (GhostBallSpawner.Instance != null)
                {
                    GhostBallSpawner.Instance.ForceSpawnGhost();
                    GhostBallSpawner.Instance.SpawnBall();
                    Log("GhostBall prefab instantiate failed — forced GhostBallSpawner instead.");
                }
                return;
            }
            go.SetActive(true);
            go.transform.SetPositionAndRotation(spawnPos, face);
            // After success the working name is copied from _prefabCache under "ghostball" so
            // later seeds start with it.
            if (string.IsNullOrEmpty(_resolvedGhostPrefab) && _prefabCache.TryGetValue("ghostball", out string foundGhost) && !string.IsNullOrEmpty(foundGhost))
                _resolvedGhostPrefab = foundGhost;
            ArmGhostBall(go, opener, spawnPos, face);
            BroadcastCloneIfLocal(go, KindGhostBall, spawnPos, face, opener, 0f, 0f, 0f);
        }

        /// <summary>
        /// Sets a spawned ball's GhostBall fields relative to its spawn height and starts
        /// DriveGhostCharge. Without a GhostBall component it only activates and positions the
        /// object.
        /// </summary>
        private void ArmGhostBall(GameObject go, Character opener, Vector3 spawnPos, Quaternion face)
        {
            if (go == null) return;
            go.SetActive(true);
            go.transform.SetPositionAndRotation(spawnPos, face);
            var ball = go.GetComponent<GhostBall>();
            if (ball == null) return;
            // Lifetime is floored at 8 s, and tickUntilDespawn is reset to 0.
            ball.lifetime = Mathf.Max(8f, S<float>(ghostBallLifetime));
            ball.tickUntilDespawn = 0f;
            // Heights are relative to the spawn point: at spawn y 100, chase height is 99.5 and
            // max height is 125.
            ball.spawnHeight = spawnPos.y;
            ball.chaseHeight = spawnPos.y - 0.5f;
            ball.maxHeight = spawnPos.y + 25f;
            ball.timeFinishedSpawning = Time.time;
            if (opener != null)
            {
                ball.target = opener;
                // Facing is applied at once, so the ball looks at the opener before the
                // coroutine's first frame.
                FaceGhostAt(ball, opener);
            }
            StartCoroutine(DriveGhostCharge(go, opener));
            Log($"Ghost ball spawned at {S<float>(ghostSpawnDistance):0.#}m, will face then charge.");
        }

        /// <summary>
        /// lookTarget gets the offset from lookOrigin, or from the ball when there is no
        /// lookOrigin, to the opener's centre. This is a direction offset, while body is turned
        /// toward the centre point itself. Does nothing if either argument is null.
        /// </summary>
        private static void FaceGhostAt(GhostBall ball, Character opener)
        {
            if (ball == null || opener == null) return;
            Vector3 to = opener.Center - ball.transform.position;
            if (ball.lookOrigin != null) to = opener.Center - ball.lookOrigin.position;
            ball.lookTarget = to;
            if (ball.body != null) ball.body.LookAt(opener.Center, Vector3.up);
        }

        // Holds still facing the opener, charges, and explodes once close enough
        // (or after a timeout).
        private IEnumerator DriveGhostCharge(GameObject go, Character opener)
        {
            // Waits one frame, then gives up if the object or opener has gone.
            yield return null;
            if (go == null || opener == null) yield break;
            var ball = go.GetComponent<GhostBall>();
            if (ball == null) yield break;
            ball.target = opener;
            ball.tickUntilDespawn = 0f;
            // Heights are taken again from the ball's current position, which can differ from the
            // spawn point after the frame.
            ball.spawnHeight = go.transform.position.y;
            ball.chaseHeight = go.transform.position.y - 0.5f;
            ball.maxHeight = go.transform.position.y + 25f;
            // The original forces are saved so they can be restored after the explosion. A roll
            // force of 0 keeps the ball still while it faces the opener.
            float savedRoll = ball.rollForce;
            float savedExplodeRoll = ball.explodingRollForce;
            ball.rollForce = 0f;
            // The facing phase lasts at least 0.15 s and ends early if the object, opener or ball
            // disappears.
            float faceFor = Mathf.Max(0.15f, S<float>(ghostFaceTime));
            float t = 0f;
            while (t < faceFor && go != null && opener != null && ball != null)
            {
                FaceGhostAt(ball, opener);
                t += Time.deltaTime;
                yield return null;
            }
            if (go == null || opener == null || ball == null) yield break;
            float mult = Mathf.Max(1f, S<float>(ghostChargeSpeedMult));
            // Charge force is at least 8 times the multiplier, which is floored at 1. A saved
            // force of 5 with multiplier 2 gives 16, and 12 with 1.5 gives 18.
            ball.rollForce = Mathf.Max(savedRoll, 8f) * mult;
            // The exploding force never drops below the charge force.
            ball.explodingRollForce = Mathf.Max(savedExplodeRoll, ball.rollForce);
            // Trigger distance is startExplosionRadius times the x scale (floored at 0.1), never
            // less than 2.75. A radius of 2 at scale 1 gives 2.75, and a radius of 4 gives 4.
            float explodeAt = Mathf.Max(2.75f, ball.startExplosionRadius * Mathf.Max(0.1f, go.transform.lossyScale.x));
            // The charge stops after 10 seconds of frame time, or earlier if the ball starts
            // exploding by itself.
            float timeout = 10f;
            t = 0f;
            while (t < timeout && go != null && opener != null && ball != null && !ball.exploding)
            {
                FaceGhostAt(ball, opener);
                float dist = Vector3.Distance(go.transform.position, opener.Center);
                if (dist <= explodeAt)
                {
                    ball.readyToExplode = true;
                    break;
                }
                t += Time.deltaTime;
                yield return null;
            }
            if (ball == null || go == null) yield break;
            // Reached after closing in, timing out, the ball exploding on its own, or the opener
            // vanishing. Every one of these goes on to the windup.
            ball.readyToExplode = true;
            // Windup lasts at least 0.25 s.
            float windup = Mathf.Max(0.25f, ball.timeBeforeExplosion);
            yield return new WaitForSeconds(windup);
            if (ball == null || go == null) yield break;
            // Explode is called only if the ball has not started exploding, so it is not triggered
            // twice.
            if (!ball.exploding)
            {
                ball.exploding = true;
                ball.Explode();
            }
            // The saved forces are restored only if the ball object still exists after the
            // explosion.
            ball.rollForce = savedRoll;
            ball.explodingRollForce = savedExplodeRoll;
        }

        /// <summary>
        /// Caches the prefab object name of GhostBallSpawner.Instance once. It stays empty when
        /// there is no instance or prefab.
        /// </summary>
        private void ResolveGhostPrefab()
        {
            if (!string.IsNullOrEmpty(_resolvedGhostPrefab)) return;
            if (GhostBallSpawner.Instance != null && GhostBallSpawner.Instance.ghostBallPrefab != null)
                _resolvedGhostPrefab = GhostBallSpawner.Instance.ghostBallPrefab.gameObject.name;
        }

        /// <summary>
        /// Spawns one spider from a map template above the opener and hands it to ArmSpider.
        /// Without an opener nothing is spawned.
        /// </summary>
        private void SpawnSpiders(Vector3 origin, Character opener)
        {
            if (opener == null)
            {
                Logger.LogWarning("Spider trap skipped — no opener to spawn above.");
                return;
            }

            // Hang height is at least 1 unit above the opener's centre.
            float height = Mathf.Max(1f, S<float>(spiderHeight));
            Vector3 pos = opener.Center + Vector3.up * height;
            GameObject go = TrySpawnMapProp<Spider>("spider", new string[] { "Spider" }, pos, Quaternion.identity);
            if (go == null)
            {
                Logger.LogWarning("No Spider template in this biome — skipping.");
                return;
            }

            ArmSpider(go, opener);
            // The clone is armed locally before it is broadcast.
            BroadcastCloneIfLocal(go, KindSpider, pos, Quaternion.identity, opener, 0f, 0f, 0f);
            Log("Spawned 1 spider above opener.");
        }

        // Activates the spider and starts its drop onto the opener.
        private void ArmSpider(GameObject go, Character opener)
        {
            // A clone with no opener is left as spawned, inactive or not.
            if (go == null || opener == null) return;
            go.SetActive(true);
            StartCoroutine(SpiderAmbushRoutine(go, opener));
        }

        /// <summary>
        /// Drops the spider onto the opener, forces a grab if it is still approaching after the
        /// expected travel time, then removes it after spiderLifetime.
        /// </summary>
        private IEnumerator SpiderAmbushRoutine(GameObject go, Character opener)
        {
            if (go == null || opener == null) yield break;

            float dropDelay = Mathf.Max(0f, S<float>(spiderDropDelay));
            if (dropDelay > 0f) yield return new WaitForSeconds(dropDelay);
            if (go == null || opener == null) yield break;

            // Hang above the opener before the drop.
            float height = Mathf.Max(1f, S<float>(spiderHeight));
            // The spider is moved again because the opener may have moved during the delay, so
            // dist below equals the hang height.
            go.transform.position = opener.Center + Vector3.up * height;
            var spider = go.GetComponent<Spider>() ?? go.GetComponentInChildren<Spider>(true);
            WirePhotonViewFields(go, null);

            PhotonView charView = opener.GetComponent<PhotonView>() ?? opener.photonView;
            PhotonView spiderView = go.GetComponent<PhotonView>() ?? go.GetComponentInChildren<PhotonView>(true);
            float dist = Vector3.Distance(go.transform.position, opener.Center);
            // The spider counts as networked only when its view has an assigned ViewID above 0 and
            // the opener has a view. In that case the drop is sent by RPC to all clients.
            // Otherwise RPCA_DropSpider is called directly on this client, and failures are
            // logged.
            bool networked = spiderView != null && spiderView.ViewID > 0 && charView != null;
            if (networked)
            {
                spiderView.RPC(nameof(Spider.RPCA_DropSpider), RpcTarget.All, charView, dist);
            }
            else if (spider != null && charView != null)
            {
                try { spider.RPCA_DropSpider(charView, dist); }
                catch (Exception e)
                {
                    Logger.LogWarning("Spider local drop failed: " + e.Message);
                }
            }

            if (spider != null && charView != null)
            {
                // Expected travel time is max(0.15, spiderMoveSpeed * sqrt(max(0.25, dist))) +
                // spiderWaitTime. For example, height 4, move speed 0.5 and wait 0.5 give 0.5 * 2
                // + 0.5 = 1.5 s.
                float moveTime = Mathf.Max(0.15f, spider.spiderMoveSpeed * Mathf.Sqrt(Mathf.Max(0.25f, dist)))
                                 + Mathf.Max(0f, spider.spiderWaitTime);
                yield return new WaitForSeconds(moveTime);

                // The grab is forced only if the spider is still in Approach. A networked spider
                // uses GrabCharacter, a local one calls RPCA_GrabCharacter directly, and
                // exceptions are logged without being rethrown.
                if (spider != null && opener != null && spider.spiderState == Spider.SpiderState.Approach)
                {
                    try
                    {
                        if (networked)
                            spider.GrabCharacter(charView);
                        else
                            spider.RPCA_GrabCharacter(charView);
                    }
                    catch (Exception e)
                    {
                        Logger.LogWarning("Spider grab failed: " + e.Message);
                    }
                }
            }

            // Clean up after the configured lifetime.
            float life = Mathf.Max(0.5f, S<float>(spiderLifetime));
            // The lifetime of at least 0.5 s starts after the grab phase, or right after the drop
            // if the spider or the opener's view was missing.
            yield return new WaitForSeconds(life);
            if (go == null) yield break;

            // The owner destroys it over the network; otherwise destroy locally.
            var pv = go.GetComponent<PhotonView>();
            // A networked destroy is used only for an owned view with a valid ID, and a failure
            // falls back to destroying it locally.
            if (pv != null && pv.ViewID > 0 && pv.IsMine)
            {
                try { PhotonNetwork.Destroy(go); }
                catch { Object.Destroy(go); }
            }
            else
            {
                Object.Destroy(go);
            }
        }

        /// <summary>
        /// Spawns a random number of venus flytraps around the opener's feet, or applies a small
        /// Flytrap status when none could be created.
        /// </summary>
        private void SpawnFlytraps(Vector3 origin, Character opener)
        {
            // The inclusive count can be 0 when the minimum is 0, and that case also ends in the
            // status fallback.
            int n = UnityEngine.Random.Range(S<int>(flytrapCountMin), S<int>(flytrapCountMax) + 1);
            bool anySpawned = false;
            // Spread around the opener's feet, snapped to the ground.
            Vector3 feet = SnapToGround(GetFeetPosition(opener, origin));
            for (int i = 0; i < n; i++)
            {
                Vector3 pos = SpreadAround(feet, i, n, spacing: 2f);
                GameObject go = TrySpawnMapProp<VenusFlyTrap>("flytrap", new string[] { "VenusFlyTrap", "VenusFlytrap", "FlyTrap" }, pos, Quaternion.identity);
                if (go == null) continue;
                anySpawned = true;
                PlaceFlytrap(go, pos);
                BroadcastCloneIfLocal(go, KindFlytrap, pos, Quaternion.identity, opener, 0f, 0f, 0f);
                Log($"Flytrap[{i + 1}/{n}]: '{go.name}' at feet {Fmt(pos)}");
            }

            // Small status fallback when no flytrap template exists.
            if (!anySpawned)
            {
                // Applies 0.15 of the Flytrap status to the opener.
                ApplyFlytrapStatus(opener, 0.15f);
                Logger.LogWarning("No VenusFlyTrap in this biome to clone — applied FlyTrap status only.");
            }
        }

        /// <summary>
        /// Activates the clone and resets it to the spawn point with no rotation, discarding the
        /// template's rotation.
        /// </summary>
        private static void PlaceFlytrap(GameObject go, Vector3 pos)
        {
            if (go == null) return;
            go.SetActive(true);
            go.transform.SetPositionAndRotation(pos, Quaternion.identity);
        }

        /// <summary>
        /// A null opener or missing refs or afflictions makes this a no-op.
        /// </summary>
        private static void ApplyFlytrapStatus(Character opener, float amount)
        {
            CharacterAfflictions a = opener != null ? opener.refs?.afflictions : null;
            if (a == null) return;
            a.AdjustStatus(CharacterAfflictions.STATUSTYPE.Flytrap, amount, false);
        }

        private void SpawnSpikeTraps(Vector3 origin, Character opener)
        {
            // A spike trap in the scene serves as the clone template.
            SpikeTrap template = FindSceneTemplate<SpikeTrap>();
            // A scene spike trap is required even though TrySpawnMapProp is tried first, because
            // it is the fallback for plain instantiation.
            if (template == null)
            {
                Logger.LogWarning("No SpikeTrap in this biome to clone — skipping.");
                return;
            }

            // At least one trap is always placed.
            int n = Mathf.Max(1, UnityEngine.Random.Range(S<int>(spikeTrapCountMin), S<int>(spikeTrapCountMax) + 1));
            // Unlike the flytraps, the feet position is not snapped to the ground.
            Vector3 feet = GetFeetPosition(opener, origin);
            for (int i = 0; i < n; i++)
            {
                Vector3 pos = SpreadAround(feet, i, n, spacing: 2f);
                GameObject go = TrySpawnMapProp<SpikeTrap>("spiketrap", new string[] { "SpikeTrap" }, pos, Quaternion.identity);
                // When the map-prop spawn fails, the template is copied with plain
                // Object.Instantiate. ArmSpikeTrap then picks the networked or local path from the
                // clone's PhotonView ID.
                if (go == null) go = Object.Instantiate(template.gameObject, pos, Quaternion.identity);
                ArmSpikeTrap(go, pos);
                BroadcastCloneIfLocal(go, KindSpike, pos, Quaternion.identity, opener, 0f, 0f, 0f);
            }
            Log($"Spawned {n} spike trap(s) at feet {feet} (stationary).");
        }

        // Activates a spike trap clone and fires it once.
        private void ArmSpikeTrap(GameObject go, Vector3 pos)
        {
            if (go == null) return;
            go.SetActive(true);

            // The trap component is looked for on the root and then in children, inactive ones
            // included.
            var trap = go.GetComponent<SpikeTrap>() ?? go.GetComponentInChildren<SpikeTrap>(true);

            // Networked clones keep their views, re-wired to this clone; others are made local.
            if (HasPhotonViewId(go))
            {
                WirePhotonViewFields(go, null);
                if (trap != null)
                {
                    trap.enabled = true;
                    // _isAttacking is cleared in both paths so InitialSpikeFireRoutine's guard
                    // lets the first fire through.
                    trap._isAttacking = false;
                }
            }
            else
            {
                go.name = "SpikeTrap_TrappedLuggage";
                StripPhotonViews(go);
                if (trap != null)
                {
                    // Local clones lose their views and the trap's view reference.
                    trap.view = null;
                    trap.enabled = true;
                    trap._isAttacking = false;
                }
            }

            go.transform.SetPositionAndRotation(pos, Quaternion.identity);
            // The first fire happens a frame later, in InitialSpikeFireRoutine.
            StartCoroutine(InitialSpikeFireRoutine(go));
        }

        /// <summary>
        /// Estimates the ground point under the opener: the midpoint of both feet lowered by 0.05,
        /// else one foot, else the midpoint of the legs, else the centre's x and z at the
        /// transform's y. For example, feet at (1,0.1,0) and (1.2,0.1,0) give (1.1,0.05,0). A part
        /// within 0.01 of the world origin counts as missing, because GetBodypartPos returns
        /// Vector3.zero on failure.
        /// </summary>
        private static Vector3 GetFeetPosition(Character opener, Vector3 fallback)
        {
            if (opener == null) return fallback;
            Vector3 leftFoot = GetBodypartPos(opener, BodypartType.Foot_L);
            Vector3 rightFoot = GetBodypartPos(opener, BodypartType.Foot_R);
            if (leftFoot.sqrMagnitude > 0.0001f && rightFoot.sqrMagnitude > 0.0001f)
                return (leftFoot + rightFoot) * 0.5f + Vector3.down * 0.05f;
            if (leftFoot.sqrMagnitude > 0.0001f) return leftFoot + Vector3.down * 0.05f;
            if (rightFoot.sqrMagnitude > 0.0001f) return rightFoot + Vector3.down * 0.05f;
            Vector3 leftLeg = GetBodypartPos(opener, BodypartType.Leg_L);
            Vector3 rightLeg = GetBodypartPos(opener, BodypartType.Leg_R);
            if (leftLeg.sqrMagnitude > 0.0001f && rightLeg.sqrMagnitude > 0.0001f)
                return (leftLeg + rightLeg) * 0.5f;
            Vector3 c = opener.Center;
            return new Vector3(c.x, opener.transform.position.y, c.z);
        }

        private static Vector3 SnapToGround(Vector3 pos)
        {
            // Ground is probed from 2.5 units above, on the TerrainMap layer first and then on
            // Terrain. A hit is accepted only if it differs from the probe point by more than 0.1
            // and lies within 80 units vertically of pos. Otherwise pos is returned unchanged.
            Vector3 sample = pos + Vector3.up * 2.5f;
            Vector3 g = HelperFunctions.GetGroundPos(sample, HelperFunctions.LayerType.TerrainMap, 0.35f);
            if ((g - sample).sqrMagnitude > 0.01f && Mathf.Abs(g.y - pos.y) < 80f) return g;
            g = HelperFunctions.GetGroundPos(sample, HelperFunctions.LayerType.Terrain, 0.35f);
            if ((g - sample).sqrMagnitude > 0.01f && Mathf.Abs(g.y - pos.y) < 80f) return g;
            return pos;
        }

        /// <summary>
        /// Returns the part's Rig position. A missing part, a missing rig or any exception yields
        /// Vector3.zero, which GetFeetPosition treats as absent.
        /// </summary>
        private static Vector3 GetBodypartPos(Character opener, BodypartType type)
        {
            try
            {
                Bodypart part = opener.GetBodypart(type);
                if (part != null && part.Rig != null) return part.Rig.position;
            }
            catch { }
            return Vector3.zero;
        }

        /// <summary>
        /// One frame after arming, the trap fires once through SpikeTrapRPC, unless the object is
        /// gone or the trap is already attacking. The component is looked up only on the root
        /// object.
        /// </summary>
        private IEnumerator InitialSpikeFireRoutine(GameObject go)
        {
            yield return null;
            if (go == null) yield break;
            var trap = go.GetComponent<SpikeTrap>();
            if (trap == null || trap._isAttacking) yield break;
            trap.enabled = true;
            trap.SpikeTrapRPC();
        }

        // Thorns on the opener, shared with other clients; optionally extra cactus balls.
        private void ApplyThorns(Vector3 origin, Character opener)
        {
            // Thorns are applied on this client even when the count is 0. The broadcast, carrying
            // the opener's view ID and the count, happens only for a positive count.
            int thorns = S<int>(thornCount);
            ApplyThornsOnOwner(opener, thorns);
            if (thorns > 0)
                BroadcastCloneTrap(KindThornsStatus, origin, Quaternion.identity, ViewIdOf(opener), thorns, 0f, 0f);

            // Cactus balls spawn only when enabled. Their inclusive count can be 0, and the
            // spawned items are neither armed nor tracked.
            if (!S<bool>(thornsSpawnCactusBalls)) return;
            int n = UnityEngine.Random.Range(S<int>(cactusBallCountMin), S<int>(cactusBallCountMax) + 1);
            for (int i = 0; i < n; i++)
            {
                TryInstantiate("cactusball", new string[] { "0_Items/CactusBall", "CactusBall" }, RandomOffset(origin, 2f, 1f), UnityEngine.Random.rotation);
            }
        }
    }
}
