using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace TrappedLuggage;

// =====================================================================
//  CLIENT-SIDE SURVIVAL SHIM
//  Joiners run stripped RPC-only block prefabs whose native Update()
//  immediately disables them (no Start, no authority-gated FixedUpdate).
//  No RPC_LetGo / GrabCharacter ever arrives, and photonView is null, so
//  locals drag forever (flytrap) or stay stunned (spider).
//  Each patch lets the native method run only where it is safe (host, or
//  objects with a real view+owner), and runs a vanilla-faithful local
//  tick everywhere else.
// =====================================================================

// ---------------------------------------------------------------------
//  Flytrap: stripped Update() disables before CheckForLetGo/OnCollide,
//  and photonView is null so the stock authority checks pass.
// ---------------------------------------------------------------------
[HarmonyPatch(typeof(VenusFlyTrap), "CheckForLetGo")]
public static class VenusFlyTrap_CheckForLetGo_Local_Patch
{
    /// <summary>
    /// For views without a real ViewID this prefix is the whole release check. Native CheckForLetGo
    /// is skipped every tick, and release only happens through the LetGo patch below.
    /// </summary>
    public static bool Prefix(VenusFlyTrap __instance)
    {
        if (__instance == null) return true;
        if (__instance.view != null && __instance.view.ViewID > 0) return true;  // host owns it
        // If it is not munching there is nothing to release. Returning false still keeps the
        // native method from running.
        if (!__instance._isMunching) return false;

        Character target = __instance._targetPlayer;
        // A null target releases. Only a local victim's death releases here, so a remote victim's
        // death is handled by that player's own client.
        if (target == null || (target.IsLocal && target.data != null && target.data.dead))
            __instance.LetGo();
        return false;
    }
}

[HarmonyPatch(typeof(VenusFlyTrap), "LetGo")]
public static class VenusFlyTrap_LetGo_Local_Patch
{
    /// <summary>
    /// Viewless flytraps call RPC_LetGo as a plain method instead of sending it over the network.
    /// The native LetGo is skipped even when that call throws.
    /// </summary>
    public static bool Prefix(VenusFlyTrap __instance)
    {
        if (__instance == null) return true;
        if (__instance.view != null && __instance.view.ViewID > 0) return true;  // host owns it

        try { __instance.RPC_LetGo(); }
        catch (System.Exception ex) { Debug.LogWarning($"[Trapped Luggage] local flytrap LetGo failed: {ex.Message}"); }
        return false;
    }
}

[HarmonyPatch(typeof(VenusFlyTrap), "OnCollide")]
public static class VenusFlyTrap_OnCollide_Local_Patch
{
    /// <summary>
    /// Only the local character is bitten locally, so each client applies the bite to its own
    /// player and no one else. Warping characters are ignored.
    /// </summary>
    public static bool Prefix(VenusFlyTrap __instance, Character character)
    {
        if (__instance == null || character == null) return true;
        if (__instance.view != null && __instance.view.ViewID > 0) return true;
        if (!character.IsLocal || character.warping) return false;

        // Already caught: a repeat bite targets the victim's own view and is
        // silently dropped by Photon (GetLocalActor null) -> head freezes.
        if (__instance._isMunching)
            return false;

        // RPC_BitePlayer needs a PhotonView. If neither lookup finds one there is no bite.
        var pv = ((MonoBehaviourPun)character).photonView
                 ?? character.GetComponent<PhotonView>();
        if (pv == null) return false;

        try { __instance.RPC_BitePlayer(pv); }
        catch (System.Exception ex) { Debug.LogWarning($"[Trapped Luggage] local flytrap bite failed: {ex.Message}"); }
        return false;  // RPC already ran the bite; skip vanilla OnCollide (avoids the 3 dead-view Rpcs)
    }
}

// ---------------------------------------------------------------------
//  Spider: the Start prefix crashes mid-body (photonView null,
//  startPoint never set), so all state-init + GrabCharacter are skipped.
// ---------------------------------------------------------------------
[HarmonyPatch(typeof(Spider), "Start")]
public static class Spider_Start_Local_Patch
{
    /// <summary>
    /// Any spider we authored skips vanilla Start, even one with a valid view. Only foreign spiders
    /// with ViewID &gt; 0 run it.
    /// </summary>
    public static bool Prefix(Spider __instance)
    {
        if (__instance == null) return true;
        var pv = __instance.GetComponent<PhotonView>() ?? __instance.photonView;
        bool isOurs = TrappedLuggagePlugin.IsOurTrapObject(__instance.gameObject);
        if (!isOurs && pv != null && pv.ViewID > 0) return true;  // vanilla spider already healthy

        try
        {
            // Storing the view lets the later ViewID > 0 checks in GrabCharacter and FixedUpdate
            // see it. A view whose ViewID is 0 still takes the local branches.
            if (pv != null) __instance.photonView = pv;
            if (__instance.startPoint != null)
            {
                // do NOT call CacheTilePosition: host's Flyer counter isn't
                // synced, clients would miscompute startPoint and rest forever.
                float heading = __instance.startPoint.eulerAngles.y;
                // Only the yaw is kept. For example, euler (20, 90, 5) becomes (0, 90, 0).
                __instance.startPoint.rotation = Quaternion.Euler(0f, heading, 0f);
            }
        }
        catch { }

        return false;  // vanilla Start already threw at material.color, require full skip
    }
}

[HarmonyPatch(typeof(VenusFlyTrap), "Start")]
public static class VenusFlyTrap_Start_WireView_Patch
{
    // Clone carries the host's ViewID; this un-nulls `view` so IsMine + Rpc route to the
    // host. Without it locals hit "RPC with null NetworkId" -> 0 MouthControl -> dead.
    public static void Postfix(VenusFlyTrap __instance)
    {
        if (__instance == null) return;
        // includeInactive is true, so a view on a disabled child is found as well.
        var pv = __instance.GetComponent<PhotonView>() ?? __instance.GetComponentInChildren<PhotonView>(true);
        if (pv != null) __instance.view = pv;
    }
}

[HarmonyPatch(typeof(Condor), "Start")]
public static class Condor_Start_WireView_Patch
{
    // photonView is never referenced in Condor, so the clone's state machine and Carry Rpc
    // need `view` wired from the carried ViewID.
    public static void Postfix(Condor __instance)
    {
        if (__instance == null) return;
        var pv = __instance.GetComponent<PhotonView>() ?? __instance.GetComponentInChildren<PhotonView>(true);
        if (pv != null) __instance.view = pv;
    }
}

[HarmonyPatch(typeof(Condor), "Scan")]
public static class Condor_Scan_Our_Patch
{
    // On clients `view` is null, so IsMine is true and NetworkedNearestCharacter's
    // dead-view Rpc spam fires every scan. Skip Scan entirely on our Condors.
    public static bool Prefix(Condor __instance)
    {
        if (__instance == null || __instance.gameObject == null) return true;
        // OurCondorIds is keyed by the GameObject's instance ID, not the Condor component's.
        // Anything that registers condors must use that same ID.
        int id = __instance.gameObject.GetInstanceID();
        if (TrappedLuggagePlugin.OurCondorIds.Contains(id)) return false;
        // Trap objects missing from OurCondorIds also skip Scan.
        return !TrappedLuggagePlugin.IsOurTrapObject(__instance.gameObject); // vanilla-spawned: unchanged
    }
}

// ---------------------------------------------------------------------
//  Spider.GrabCharacter: IsMine is true locally, native RPC_Grab unreachable.
// ---------------------------------------------------------------------
[HarmonyPatch(typeof(Spider), "GrabCharacter")]
public static class Spider_GrabCharacter_Local_Patch
{
    public static bool Prefix(Spider __instance, PhotonView characterView)
    {
        // Host runs native GrabCharacter everywhere: real ViewID == owns RPC_Grab/BeginCurl
        // and the IsMine gate (clone->host actor). ALL clones take the local branch —
        // clone->clone RPCs on the clone ViewID are silently dropped on some joiners, freezing
        // the spider in Rising with no up-tween.
        if (__instance == null || (__instance.photonView != null && __instance.photonView.ViewID > 0)) return true;
        // Grabs are refused while stunned or outside Hunting. The native grab is skipped in those
        // cases too.
        if (characterView == null) return false;
        if (__instance.spiderState != Spider.SpiderState.Hunting || __instance._stunnedTime > 0f) return false;

        try { __instance.RPCA_GrabCharacter(characterView); }
        catch (System.Exception ex) { Debug.LogWarning($"[Trapped Luggage] local spider grab failed: {ex.Message}"); }
        return false;
    }
}

[HarmonyPatch(typeof(Spider), "FixedUpdate")]
public static class Spider_FixedUpdate_Local_Patch
{
    public static bool Prefix(Spider __instance)
    {
        if (__instance == null || (__instance.photonView != null && __instance.photonView.ViewID > 0)) return true;

        try { TrappedLuggagePlugin.RunLocalSpiderFixed(__instance); }
        catch (System.Exception ex) { Debug.LogWarning($"[Trapped Luggage] local spider tick failed: {ex.Message}"); }
        return false;
    }
}

// ---------------------------------------------------------------------
//  Spike trap: objects without a `view` trigger the spikes locally.
// ---------------------------------------------------------------------
[HarmonyPatch(typeof(Peak.SpikeTrap), "OnTriggerEnter")]
public static class SpikeTrap_OnTriggerEnter_Patch
{
    public static bool Prefix(Peak.SpikeTrap __instance, Collider other)
    {
        if (__instance == null) return true;
        // Any non-null view goes down the stock path, even one with ViewID 0. This is unlike the
        // ViewID > 0 tests elsewhere in this file.
        if (__instance.view != null) return true;       // stock path owns actors with a real PV
        // Entries are ignored while the spikes are already attacking, so one attack isn't
        // restarted.
        if (__instance._isAttacking) return false;
        if (!CharacterRagdoll.TryGetCharacterFromCollider(other, out Character character) || character == null) return false;

        // This fires for any character collider, not only the local one.
        __instance.SpikeTrapRPC();
        return false;
    }
}

[HarmonyPatch(typeof(Mob), "Targeting")]
public static class Mob_Targeting_Our_Patch
{
    public static bool Prefix(Mob __instance)
    {
        // OurMobIds is keyed by the Mob component's instance ID, not by its GameObject.
        if (__instance == null || !TrappedLuggagePlugin.OurMobIds.Contains(__instance.GetInstanceID())) return true;

        if (__instance.forcedCharacterTarget == null) return true; // no target; vanilla no-op

        __instance.targetChar = __instance.forcedCharacterTarget;
        // The target position is refreshed on every Targeting call, so the mob follows a moving
        // target.
        __instance.targetPos = __instance.forcedCharacterTarget.Center;
        // clear mushroom-zombie suppression (else MoveTowardsPosition's !sleeping
        // gate fails forever -> model spins on the spot).
        __instance.sleeping = false;
        return false;
    }
}

[HarmonyPatch(typeof(Mob), "TestSleepMode")]
public static class Mob_TestSleepMode_Our_Patch
{
    public static bool Prefix(Mob __instance)
    {
        // Our mobs never enter sleep mode, whatever the original would decide.
        if (__instance == null || !TrappedLuggagePlugin.OurMobIds.Contains(__instance.GetInstanceID())) return true;

        // no suppression AND no scent-burst re-sleep.
        __instance.sleeping = false;
        return false;
    }
}

// ---------------------------------------------------------------------
//  dynamite: our dynamite explodes without cooking nearby items.
// ---------------------------------------------------------------------
[HarmonyPatch(typeof(Dynamite), "RPC_Explode")]
public static class Dynamite_RPC_Explode_Patch
{
    public static void Prefix(Dynamite __instance)
    {
        // The flag is reset first, so a leftover true cannot suppress cooking for a dynamite that
        // isn't ours.
        TrappedLuggagePlugin.NextExplosionNoCook = false;
        var pv = (__instance != null) ? (__instance.photonView ?? __instance.GetComponent<PhotonView>()) : null;
        if (pv == null || !TrappedLuggagePlugin.OurDynamiteViewIds.Contains(pv.ViewID)) return;

        TrappedLuggagePlugin.NextExplosionNoCook = true;
        // If no plugin instance exists, the flag is still cleared by the AOE.Explode postfix or
        // the next RPC_Explode prefix.
        if (TrappedLuggagePlugin.Instance != null)
            TrappedLuggagePlugin.Instance.StartCoroutine(TrappedLuggagePlugin.Instance.ClearDynamiteNoCookFlag());
    }

    public static void Postfix(Dynamite __instance)
    {
        var pv = (__instance != null) ? (__instance.photonView ?? __instance.GetComponent<PhotonView>()) : null;
        // The ID is dropped after one explosion. A repeat RPC_Explode on the same view cooks items
        // normally.
        if (pv != null) TrappedLuggagePlugin.OurDynamiteViewIds.Remove(pv.ViewID);
    }
}

[HarmonyPatch(typeof(AOE), "Explode")]
public static class AOE_Explode_NoCook_Patch
{
    public static void Prefix(AOE __instance)
    {
        // The first AOE.Explode after the flag is set uses it up, so cooksItems stays false on
        // that AOE instance.
        if (!TrappedLuggagePlugin.NextExplosionNoCook || __instance == null) return;
        // Force vanilla to skip CookNearbyItems. One-shot, reset below.
        __instance.cooksItems = false;
    }

    public static void Postfix()
    {
        // The flag is cleared whether or not the prefix acted, so it never lasts beyond one
        // Explode call.
        TrappedLuggagePlugin.NextExplosionNoCook = false;
    }
}

// ---------------------------------------------------------------------
//  tumbleweed boost: our tumbleweeds always launch at full power.
// ---------------------------------------------------------------------
[HarmonyPatch(typeof(TumbleWeed), "OnCollisionEnter")]
public static class TumbleWeed_OnCollisionEnter_Patch
{
    public static void Prefix(TumbleWeed __instance)
    {
        if (__instance == null) return;
        int id = __instance.GetInstanceID();
        // OurTumbleweedIds is keyed by the component's instance ID.
        if (!TrappedLuggagePlugin.OurTumbleweedIds.Contains(id)) return;
        __instance.testFullPower = true;
    }
}

// ---------------------------------------------------------------------
//  Tumbleweed survival: `view` is only wired for vanilla ViewID>0 objects.
//  For client-first our tumbleweed the stock branches are bad for us:
//  - view==null, photonView==null -> stock FixedUpdate falls to its
//    reset: z/x = 0 every tick -> cemented.
//  - no OnCollisionEnter model (scene root) -> boost never fires -> snags.
// ---------------------------------------------------------------------
[HarmonyPatch(typeof(TumbleWeed), "FixedUpdate")]
public static class TumbleWeed_FixedUpdate_Local_Patch
{
    public static bool Prefix(TumbleWeed __instance)
    {
        if (__instance == null) return true;
        if (!TrappedLuggagePlugin.OurTumbleweedIds.Contains(__instance.GetInstanceID())) return true;

        var pv = __instance.photonView ?? __instance.GetComponent<PhotonView>();
        if (pv != null && pv.ViewID > 0) return true;   // host-authoritative
        // Without a rigidbody nothing is applied. Native FixedUpdate stays skipped so its z/x
        // reset doesn't run.
        if (__instance.rig == null) return false;

        // local tick: roll toward the target's Center, or along -X when there is none.
        Vector3 toTarget = -Vector3.right;
        var tgt = __instance.GetTarget();
        // If the target sits exactly at our position, the normalized zero vector stays zero and no
        // force is applied that step.
        if (tgt != null) toTarget = (tgt.Center - __instance.transform.position).normalized;
        // Acceleration mode ignores mass. The same push is applied on every physics step.
        __instance.rig.AddForce(toTarget * __instance.rollForce, ForceMode.Acceleration);
        return false;
    }
}

// ---------------------------------------------------------------------
//  raven/VoiceThief: host's RPCA_FlyAway flips the clone inert cross-island.
//  Local clone self-manages the fly-off. OurRavenViewIds gating: vanilla
//  ravens on other islands must keep stock fly-away.
// ---------------------------------------------------------------------
[HarmonyPatch(typeof(Peak.Island.VoiceThief), "RPCA_FlyAway")]
public static class VoiceThief_RPCA_FlyAway_Patch
{
    public static bool Prefix(Peak.Island.VoiceThief __instance)
    {
        // Cover both triggers for our ravens:
        //   • cross-island clone → host ID ≠ ours → stock RPC no-ops (no DestroyOrTurnOff)
        //   • host-local publisher → host ID == ours, but the RPC's IsMine gate
        //     points at a photonView with viewID==0; host never drives actual fly-off
        // So fly-away runs locally for ANY raven we authored. The !_isLeaving gate
        // coalesces when multiple RPCs arrive in one tick.
        if (__instance == null) return true;
        // _networkView is preferred. The component lookup covers the case where it is unset.
        var pv = __instance._networkView ?? __instance.GetComponent<PhotonView>();
        if (pv == null || !TrappedLuggagePlugin.OurRavenViewIds.Contains(pv.ViewID)) return true;

        if (__instance._isLeaving) return false;
        __instance._isLeaving = true;
        // Stealing is stopped before the fly-off starts.
        if (__instance.CurrentlyStealing) __instance.SetActivelyStealing(false);
        var plugin = TrappedLuggagePlugin.Instance;
        if (plugin != null) plugin.StartCoroutine(plugin.OurRavenFlyAway(__instance));
        return false;
    }
}

// ---------------------------------------------------------------------
//  Condor: our Condors without a real ViewID run a local tick and carry
//  characters locally.
// ---------------------------------------------------------------------
[HarmonyPatch(typeof(Condor), "FixedUpdate")]
public static class Condor_FixedUpdate_Local_Patch
{
    public static bool Prefix(Condor __instance)
    {
        if (__instance == null || __instance.gameObject == null) return true;
        if (!TrappedLuggagePlugin.OurCondorIds.Contains(__instance.gameObject.GetInstanceID())) return true;

        // view may still be null if the Start postfix has not wired it yet, hence the component
        // lookup.
        var pv = __instance.view ?? __instance.GetComponent<PhotonView>();
        if (pv != null && pv.ViewID > 0) return true;   // host-authoritative

        TrappedLuggagePlugin.RunLocalCondorFixed(__instance);
        return false;
    }
}

[HarmonyPatch(typeof(Condor), "OnTriggerEnter")]
public static class Condor_OnTriggerEnter_Local_Patch
{
    public static bool Prefix(Condor __instance, Collider other)
    {
        if (__instance == null || __instance.gameObject == null) return true;
        if (!TrappedLuggagePlugin.OurCondorIds.Contains(__instance.gameObject.GetInstanceID())) return true;

        var pv = __instance.view ?? __instance.GetComponent<PhotonView>();
        if (pv != null && pv.ViewID > 0) return true;   // host-authoritative
        // Characters are only carried while the condor is Hunting. Any character counts, not only
        // the local one.
        if (__instance._state != Condor.CondorState.Hunting) return false;
        if (!CharacterRagdoll.TryGetCharacterFromCollider(other, out Character character) || character == null) return false;

        __instance.Carry(character);
        return false;
    }
}
