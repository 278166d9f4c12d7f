/*
 * Harmony patches that fill the plugin's hazard-template cache from the loaded biomes at several
 * map-setup and level-generation entry points. The same patches cancel those methods, and
 * GUIManager and MobManager Awake, whenever the plugin reports a catalog scrape. Separate
 * postfixes store the eruption prefab and its spawner, and apply pending eruption timing after an
 * eruption RPC. The skip check always comes before caching, so nothing is cached during a scrape.
 * Each caching call sits in a try/catch, so a failure only logs a warning and the game method
 * still runs.
 */
using HarmonyLib;
using Peak.Island;
using Photon.Pun;
using System;
using UnityEngine;

namespace TrappedLuggage;

/// <summary>
/// Priority.VeryHigh makes this prefix run ahead of lower-priority prefixes on the same method.
/// </summary>
[HarmonyPatch(typeof(MapHandler), "Awake")]
[HarmonyPriority(Priority.VeryHigh)]
public static class MapHandler_Awake_CacheHazards_Patch
{
    // FIRST HOOK: skipped during a catalog scrape; otherwise seed hazard templates
    // from the loaded biomes as early as possible.
    public static bool Prefix(MapHandler __instance)
    {
        if (TrappedLuggagePlugin.ShouldSkipCatalogBehaviour(__instance))
        {
            Debug.Log("[Trapped Luggage] Skipping WilIsland MapHandler.Awake during catalog scrape.");
            // A false result from a Harmony prefix skips the original Awake.
            return false;
        }

        // Before the plugin instance exists, the null-conditional call does nothing.
        try { TrappedLuggagePlugin.Instance?.CacheAllHazardTemplatesFromLoadedBiomes("MapHandler.Awake"); }
        catch (Exception ex) { Debug.LogWarning($"[Trapped Luggage] hazard cache at MapHandler.Awake failed: {ex.Message}"); }
        // Returns true even when caching threw, so one bad biome never blocks map setup.
        return true;
    }
}

// Further hooks (belt & suspenders): seed templates at every level-generation
// step in case MapHandler.Awake wasn't the first frame with loaded biomes.

[HarmonyPatch(typeof(LevelGeneration), "Run")]
[HarmonyPriority(Priority.VeryHigh)]
public static class LevelGeneration_Run_CacheHazards_Patch
{
    public static bool Prefix(LevelGeneration __instance)
    {
        // The same scrape check as MapHandler.Awake, without its log line.
        if (TrappedLuggagePlugin.ShouldSkipCatalogBehaviour(__instance)) return false;
        try { TrappedLuggagePlugin.Instance?.CacheAllHazardTemplatesFromLoadedBiomes("LevelGeneration.Run"); }
        catch (Exception ex) { Debug.LogWarning($"[Trapped Luggage] hazard cache at LevelGeneration.Run failed: {ex.Message}"); }
        return true;
    }
}

[HarmonyPatch(typeof(LevelGeneration), "RandomizeBiomeVariants")]
[HarmonyPriority(Priority.VeryHigh)]
public static class LevelGeneration_RandomizeBiomeVariants_CacheHazards_Patch
{
    public static bool Prefix(LevelGeneration __instance)
    {
        if (TrappedLuggagePlugin.ShouldSkipCatalogBehaviour(__instance)) return false;
        // The string only labels the source in the plugin's log.
        try { TrappedLuggagePlugin.Instance?.CacheAllHazardTemplatesFromLoadedBiomes("RandomizeBiomeVariants"); }
        catch (Exception ex) { Debug.LogWarning($"[Trapped Luggage] hazard cache at RandomizeBiomeVariants failed: {ex.Message}"); }
        return true;
    }
}

[HarmonyPatch(typeof(LevelGeneration), "Generate")]
[HarmonyPriority(Priority.VeryHigh)]
public static class LevelGeneration_Generate_CacheHazards_Patch
{
    public static bool Prefix(LevelGeneration __instance)
    {
        if (TrappedLuggagePlugin.ShouldSkipCatalogBehaviour(__instance)) return false;
        try { TrappedLuggagePlugin.Instance?.CacheAllHazardTemplatesFromLoadedBiomes("LevelGeneration.Generate"); }
        catch (Exception ex) { Debug.LogWarning($"[Trapped Luggage] hazard cache at Generate failed: {ex.Message}"); }
        return true;
    }
}

/// <summary>
/// A skip-only patch with no caching: the prefix's result is the negated scrape check, so false
/// cancels Awake.
/// </summary>
[HarmonyPatch(typeof(GUIManager), "Awake")]
[HarmonyPriority(Priority.VeryHigh)]
public static class GUIManager_Awake_SkipCatalog_Patch
{
    // The GUIManager is not started during a catalog scrape.
    public static bool Prefix(GUIManager __instance) => !TrappedLuggagePlugin.ShouldSkipCatalogBehaviour(__instance);
}

[HarmonyPatch(typeof(MobManager), "Awake")]
[HarmonyPriority(Priority.VeryHigh)]
public static class MobManager_Awake_SkipCatalog_Patch
{
    // The MobManager is not started during a catalog scrape.
    public static bool Prefix(MobManager __instance) => !TrappedLuggagePlugin.ShouldSkipCatalogBehaviour(__instance);
}

// --- Volcano eruption cache: keep the vanilla eruption prefab and its spawner for later use.

[HarmonyPatch(typeof(EruptionSpawner), "Start")]
public static class EruptionSpawner_Start_Cache_Patch
{
    public static void Postfix(EruptionSpawner __instance)
    {
        // With no spawner or no eruption prefab there is nothing to cache.
        if (__instance == null || __instance.eruption == null) return;
        try { TrappedLuggagePlugin.Instance?.CacheEruptionPrefab(__instance.eruption, __instance.gameObject); }
        catch (Exception ex) { Debug.LogWarning($"[Trapped Luggage] eruption cache at Start failed: {ex.Message}"); }
    }
}

/// <summary>
/// Harmony binds the postfix's position argument to the RPC parameter with the same name.
/// </summary>
[HarmonyPatch(typeof(EruptionSpawner), "RPCA_SpawnEruption")]
public static class EruptionSpawner_RPCA_SpawnEruption_Timing_Patch
{
    // After a vanilla eruption, apply any pending timing that matches this eruption's position.
    public static void Postfix(Vector3 position)
    {
        var plugin = TrappedLuggagePlugin.Instance;
        // With no plugin, the postfix returns and leaves the vanilla eruption as it is.
        if (plugin == null) return;

        try
        {
            // Runs after the original RPC, so the eruption has already been spawned by the time
            // timing is applied.
            plugin.TryApplyPendingEruptionTiming(position);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[Trapped Luggage] eruption timing after RPC failed: {ex.Message}");
        }
    }
}

/// <summary>
/// The Type array picks the overload taking a Biome.BiomeType. It forwards to the parameterless
/// overload's prefix, so both share one cache call and log label.
/// </summary>
[HarmonyPatch(typeof(BiomeSelector), "Select", new Type[] { typeof(Biome.BiomeType) })]
[HarmonyPriority(Priority.VeryHigh)]
public static class BiomeSelector_SelectTyped_CacheHazards_Patch
{
    public static void Prefix() => BiomeSelector_Select_CacheHazards_Patch.Prefix();
}

/// <summary>
/// An empty Type array targets the parameterless Select overload.
/// </summary>
[HarmonyPatch(typeof(BiomeSelector), "Select", new Type[] { })]
[HarmonyPriority(Priority.VeryHigh)]
public static class BiomeSelector_Select_CacheHazards_Patch
{
    // A void prefix never cancels Select, and unlike the other hooks it has no catalog-scrape
    // check.
    public static void Prefix()
    {
        try { TrappedLuggagePlugin.Instance?.CacheAllHazardTemplatesFromLoadedBiomes("BiomeSelector.Select"); }
        catch (Exception ex) { Debug.LogWarning($"[Trapped Luggage] hazard cache at BiomeSelector.Select failed: {ex.Message}"); }
    }
}

[HarmonyPatch(typeof(MapHandler), "InitializeMap")]
[HarmonyPriority(Priority.VeryHigh)]
public static class MapHandler_InitializeMap_CacheHazards_Patch
{
    // Same as MapHandler.Awake; caching again here is belt & suspenders.
    public static bool Prefix(MapHandler __instance)
    {
        // The scrape check runs before caching, so a scrape never touches the cache.
        if (TrappedLuggagePlugin.ShouldSkipCatalogBehaviour(__instance))
        {
            Debug.Log("[Trapped Luggage] Skipping WilIsland MapHandler.InitializeMap during catalog scrape.");
            return false;
        }

        try { TrappedLuggagePlugin.Instance?.CacheAllHazardTemplatesFromLoadedBiomes("InitializeMap"); }
        catch (Exception ex) { Debug.LogWarning($"[Trapped Luggage] hazard cache at InitializeMap failed: {ex.Message}"); }
        // Lets the original InitializeMap run after the templates are cached.
        return true;
    }
}
