using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using Photon.Pun;
using TrappedLuggage;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrappedLuggage.Tests;

/// <summary>
/// One fresh game per test: the engine, Photon and the game are reset, the config file is
/// written, and the plug-in is loaded as BepInEx loads it. All log output is captured.
/// </summary>
public sealed class Session : IDisposable
{
    public static readonly string[] HostOnlyTraps = { "AntiGravSphere", "BeeSwarm", "Beetles", "Dynamite", "Frogs", "Mandrakes", "MushroomZombies", "Scorpions", "Scoutmaster", "TickTrap", "Tornado" };
    public static readonly string[] AllClientsTraps = { "GhostBall", "Ravens", "Condors", "Tumbleweeds", "ArrowTraps", "Eruptions", "ExplodingMushrooms", "FlashPlant", "Flytraps", "Geysers", "Jellyfish", "PoisonMushrooms", "Spiders", "SpikeTraps", "Thorns", "TrickLuggage", "Urchins" };

    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _log = new StringWriter();
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "tl-test-" + Guid.NewGuid().ToString("N"));
    public TrappedLuggagePlugin Plugin;

    public string ConfigPath => Path.Combine(Dir, "BepInEx", "config", "telvedex.Trapped_Luggage.cfg");
    public string Log => _log.ToString();

    /// <summary>
    /// settings: "Section.Key" = value lines for the config file written before the plug-in
    /// loads; debug logging is on unless a setting says otherwise.
    /// </summary>
    public Session(IDictionary<string, string> settings = null, bool load = true, int seed = 1)
    {
        Console.SetOut(_log);
        // The mod's static id sets outlive a session while the stand-in restarts instance and
        // view ids: each session starts without them.
        foreach (FieldInfo f in typeof(TrappedLuggagePlugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(HashSet<int>)))
            ((HashSet<int>)f.GetValue(null)).Clear();
        EngineLoop.Reset();
        PhotonStandIn.Reset();
        UnityEngine.Random.InitState(seed);
        var all = new Dictionary<string, string> { ["General.EnableDebugLogging"] = "true" };
        if (settings != null) foreach (var kv in settings) all[kv.Key] = kv.Value;
        WriteConfig(all);
        GameStandIn.Boot();
        if (load) Load();
    }

    /// <summary>The settings that enable one trap alone and make every bag roll.</summary>
    public static Dictionary<string, string> OnlyTrap(string prefix, int chance = 100)
    {
        var s = new Dictionary<string, string> { ["General.TrapChancePercent"] = chance.ToString() };
        foreach (string t in HostOnlyTraps) s["HostOnly." + t + "Enable"] = (t == prefix).ToString().ToLowerInvariant();
        foreach (string t in AllClientsTraps) s["AllClients." + t + "Enable"] = (t == prefix).ToString().ToLowerInvariant();
        return s;
    }

    public void WriteConfig(IDictionary<string, string> settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        var sb = new StringBuilder();
        foreach (var section in settings.GroupBy(kv => kv.Key.Substring(0, kv.Key.IndexOf('.'))))
        {
            sb.Append('[').Append(section.Key).Append("]\n");
            foreach (var kv in section) sb.Append(kv.Key.Substring(kv.Key.IndexOf('.') + 1)).Append(" = ").Append(kv.Value).Append('\n');
        }
        File.WriteAllText(ConfigPath, sb.ToString());
    }

    public void Load() => Plugin = (TrappedLuggagePlugin)Chainloader.LoadPlugin(typeof(TrappedLuggagePlugin), Dir);

    /// <summary>The game loads a scene through its loading screen; frames run until it is in.</summary>
    public void LoadScene(string scene)
    {
        LoadingScreenHandler.Instance.Load(scene);
        for (int i = 0; i < 3000 && (LoadingScreenHandler.Instance.loading || SceneManager.GetActiveScene().name != scene); i++) EngineLoop.Frame();
        EngineLoop.Run(0.1f);
        Assert.Equal(scene, SceneManager.GetActiveScene().name);
    }

    /// <summary>Airport loaded (with the catalog) and a room hosted.</summary>
    public Session HostInAirport()
    {
        LoadScene("Airport");
        PhotonStandIn.Host();
        EngineLoop.Frame();
        return this;
    }

    public Luggage Bag(string name = "Luggage") => Luggage.ALL_LUGGAGE.First(l => l != null && l.name == name);

    /// <summary>The local character opens a bag (spawnItems true) and the game runs on.</summary>
    public void Open(string name = "Luggage", float seconds = 0.5f)
    {
        Bag(name).OpenLuggageRPC(true);
        EngineLoop.Run(seconds);
    }

    public static Character Me => Character.localCharacter;

    public float Status(CharacterAfflictions.STATUSTYPE type) => Me.refs.afflictions.GetCurrentStatus(type);

    /// <summary>Live scene objects whose name contains the text (the mod names its clones).</summary>
    public static List<GameObject> Named(string text) =>
        UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Select(t => t.gameObject).Where(g => g.scene.IsValid() && g.name.Contains(text)).ToList();

    /// <summary>The items of every event this peer sent, as the Photon stand-in logged them.</summary>
    public List<string> SentEvents() => Log.Split('\n').Where(l => l.StartsWith("[Photon] event ")).Select(l => l.Trim()).ToList();

    /// <summary>Feeds a logged event line to this peer, as the example's event command does.</summary>
    public void Receive(int sender, string loggedLine)
    {
        string body = loggedLine.Substring(loggedLine.IndexOf("199 ") + 4);
        body = body.Substring(0, body.LastIndexOf(" ->"));
        PhotonStandIn.Deliver(sender, 199, PhotonStandIn.ParseItems(body));
        EngineLoop.Frame();
    }

    public void Dispose()
    {
        try { Chainloader.UnloadAll(); }
        finally
        {
            Console.SetOut(_console);
            if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
        }
    }
}
