using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrappedLuggage;

// =====================================================================
//  LUGGAGE OPEN HOOK
//  On the master client, every luggage opened with item spawning hands the
//  luggage and its likely opener to the plugin.
// =====================================================================
[HarmonyPatch(typeof(Luggage), "OpenLuggageRPC")]
public static class Luggage_OpenLuggageRPC_Patch
{
    public static void Postfix(Luggage __instance, bool spawnItems)
    {
        // Only the master client reacts, and only for opens that spawn items, so the hazard is
        // decided in one place.
        if (!(PhotonNetwork.IsMasterClient && spawnItems) || __instance == null) return;

        // The opener may be null. It is passed on unchanged.
        Character opener = TrappedLuggagePlugin.FindLikelyOpener(__instance);
        TrappedLuggagePlugin.HandleLuggageOpened(__instance, opener);
    }
}

// =====================================================================
//  TORNADO LIFETIME PATCH
//  ----------------------------------------------------------------------
//  Tornado's Awake runs `lifeTime = Random.Range(5, 10)` UNCONDITIONALLY,
//  overwriting whatever we set in Spawn() the moment the prefab wakes up.
//
//  This postfix on Tornado.Start (which runs after Awake in the Unity
//  lifecycle) restores our value if — and only if — the tornado's ViewID
//  is one we registered as ours. Vanilla eruption-spawned tornados are not
//  in OurTornadoViewIds and keep the vanilla life.
//
//  PickTarget only runs while the tornado has a targetParent.
// =====================================================================
[HarmonyPatch(typeof(Tornado), "PickTarget")]
public static class Tornado_PickTarget_Patch
{
    public static bool Prefix(Tornado __instance)
    {
        return __instance.targetParent != null;
    }
}

[HarmonyPatch(typeof(Tornado), "Start")]
public static class Tornado_Start_Patch
{
    public static void Postfix(Tornado __instance)
    {
        var pv = __instance.view ?? __instance.GetComponent<PhotonView>();
        if (pv == null) return;
        // The ID is removed once applied, so a later tornado with the same ViewID keeps its
        // vanilla lifetime.
        if (!TrappedLuggagePlugin.OurTornadoViewIds.Contains(pv.ViewID)) return;

        // PendingTornadoLifetime is a single shared value. Every one of our tornados that starts
        // reads whatever it holds at that moment.
        __instance.lifeTime = TrappedLuggagePlugin.PendingTornadoLifetime;
        TrappedLuggagePlugin.OurTornadoViewIds.Remove(pv.ViewID);
    }
}

// =====================================================================
//  ZOMBIE NO-WAKE-ANIM PATCH
//  When the mushroom zombie pops out of the backpack it plays a long
//  wake-up before it can start chasing. Our zombies skip it: the initial
//  wake-up delay is zeroed and the time spent waking up is pushed far past
//  its limit, so the wake-up finishes immediately.
// =====================================================================
[HarmonyPatch(typeof(MushroomZombie), "DoWakingUp")]
public static class MushroomZombie_DoWakingUp_Patch
{
    public static void Prefix(MushroomZombie __instance)
    {
        // Only ours — vanilla island zombies keep their natural wake-up.
        var pv = __instance.view ?? __instance.GetComponent<PhotonView>();
        // Zombies with no view at all keep the vanilla wake-up.
        if (pv == null || !TrappedLuggagePlugin.OurZombieViewIds.Contains(pv.ViewID)) return;

        __instance.initialWakeUpTime = 0f;
        __instance.timeSpentWakingUp = 999f;
    }
}
