// The start: plays the host's part over the stand-ins (boots the game, loads the plug-in the way
// BepInEx does, then turns each line of standard input into what the game, Photon or the player
// would do). It holds no logic of the plug-in's own.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Photon.Pun;
using TMPro;
using TrappedLuggage;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

// The first argument, when given, is the root folder handed to the chainloader; with none, the
// relative folder "run" is used, so the plug-in's config file lands at
// run/BepInEx/config/GUID.cfg.
string dir = args.Length > 0 ? args[0] : "run";
CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
GameStandIn.Boot();
EngineLoop.Run(0.1f);
// The plug-in is added only after boot and 0.1 of engine time, so it wakes in a game whose Title
// scene is already loaded.
Chainloader.LoadPlugin(typeof(TrappedLuggagePlugin), dir);

string line;
// Each command is one line of space-separated words; the loop ends at end of input or at "quit",
// and either way goes on to unload the plug-in.
while ((line = Console.ReadLine()) != null)
{
    string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Blank lines and lines starting with '#' are skipped without echo, so a script of commands
    // can carry comments.
    if (w.Length == 0 || w[0].StartsWith("#")) continue;
    // Each command is echoed with "> " ahead of its output, so the output reads as a transcript.
    Console.WriteLine("> " + line.Trim());
    if (w[0] == "quit") break;
    // A failing command, such as one with a missing argument or a number that doesn't parse,
    // prints its exception message and the loop moves on to the next line.
    try { Run(w, line.Trim()); }
    catch (Exception e) { Console.WriteLine("error: " + e.Message); }
}
Chainloader.UnloadAll();
Console.WriteLine("plug-in unloaded");

static void Run(string[] w, string line)
{
    switch (w[0])
    {
        case "load":
            LoadingScreenHandler.Instance.Load(w[1]);
            // Frames run one at a time until loading has finished and the active scene has the
            // requested name, capped at 3000 frames so an unknown scene name cannot stall the
            // loop; then 0.1 more runs before the scene is reported.
            for (int i = 0; i < 3000 && (LoadingScreenHandler.Instance.loading || SceneManager.GetActiveScene().name != w[1]); i++) EngineLoop.Frame();
            EngineLoop.Run(0.1f);
            Console.WriteLine("scene: " + SceneManager.GetActiveScene().name);
            break;
        case "host": PhotonStandIn.Host(); EngineLoop.Frame(); break;
        case "join": PhotonStandIn.Join(); EngineLoop.Frame(); break;
        case "leave": PhotonStandIn.Leave(); EngineLoop.Frame(); break;
        // The actor number comes first and the nickname is the rest of the words, so "peer 2 Big
        // Al" gives actor 2 named "Big Al".
        case "peer": PhotonStandIn.PeerEnters(int.Parse(w[1]), string.Join(" ", w.Skip(2))); EngineLoop.Frame(); break;
        case "gone": PhotonStandIn.PeerLeaves(int.Parse(w[1])); EngineLoop.Frame(); break;
        case "event":
            // event SENDER CODE ITEM…: the rest of the line after the code is the logged item form.
            string items = line.Substring(line.IndexOf(w[2], line.IndexOf(w[1]) + w[1].Length) + w[2].Length);
            PhotonStandIn.Deliver(int.Parse(w[1]), byte.Parse(w[2]), PhotonStandIn.ParseItems(items));
            EngineLoop.Frame();
            break;
        case "open":
            Character me = Character.localCharacter;
            // With a name, only luggage of that name qualifies; without one, any luggage does, but
            // only if a local character exists. Candidates are sorted nearest first to the local
            // character's center; with no local character every key is 0 and list order decides.
            Luggage bag = Luggage.ALL_LUGGAGE.Where(l => l != null && (w.Length > 1 ? l.name == w[1] : me != null))
                .OrderBy(l => me != null ? Vector3.Distance(l.transform.position, me.Center) : 0f).FirstOrDefault();
            if (bag == null) { Console.WriteLine("no luggage to open"); break; }
            Console.WriteLine("opening '" + bag.name + "'");
            bag.OpenLuggageRPC(true);
            EngineLoop.Frame();
            break;
        case "keys":
            // Key names are matched to KeyCode ignoring case; a name that is not a KeyCode throws
            // and is reported by the loop.
            EngineLoop.Keys(w.Skip(1).Select(k => Enum.Parse<KeyCode>(k, true)).ToArray());
            EngineLoop.Frame();
            break;
        case "wait": EngineLoop.Run(float.Parse(w[1], CultureInfo.InvariantCulture)); break;
        case "show": Show(); break;
        default: Console.WriteLine("unknown command: " + w[0]); break;
    }
}

static void Show()
{
    Console.WriteLine("scene: " + SceneManager.GetActiveScene().name + ", room: " + (PhotonNetwork.InRoom ? "actor " + PhotonNetwork.LocalPlayer.ActorNumber + (PhotonNetwork.IsMasterClient ? " (master)" : "") : "none"));
    int protos = 0;
    foreach (Transform t in Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
    {
        // Only top-level mod objects are listed: anything that is not a mod object, or whose
        // parent is one, is skipped, because children's behaviours are printed under their root
        // below.
        if (!IsModObject(t) || (t.parent != null && IsModObject(t.parent))) continue;
        // Because && binds tighter than ||, a "TL_Proto" object is counted whether active or not,
        // while a "TL_Net_" one is counted only while inactive; counted objects are not listed.
        if (t.name.StartsWith("TL_Proto") || t.name.StartsWith("TL_Net_") && !t.gameObject.activeInHierarchy) { protos++; continue; }
        PhotonView view = t.GetComponentInChildren<PhotonView>(true);
        // A view of 0 means no PhotonView anywhere under the object, inactive children included.
        Console.WriteLine("  " + t.name + " at " + t.position + " active=" + t.gameObject.activeInHierarchy + " view=" + (view != null ? view.ViewID : 0));
        foreach (MonoBehaviour b in t.GetComponentsInChildren<MonoBehaviour>(true))
        {
            string state = State(b);
            // A behaviour whose state is empty prints nothing; one on a child object is tagged
            // with that child's name.
            if (state.Length > 0) Console.WriteLine("    " + b.GetType().Name + (b.transform != t ? " (" + b.name + ")" : "") + ": " + state);
        }
    }
    Console.WriteLine("  (" + protos + " cached templates)");
    foreach (Character c in Character.AllCharacters.Where(c => c != null && !c.isBot))
    {
        CharacterAfflictions a = c.refs.afflictions;
        // Only statuses above zero are listed, each with at most three decimals, for example
        // Thorns=0.15.
        string statuses = string.Join(", ", Enum.GetValues<CharacterAfflictions.STATUSTYPE>().Where(s => a.GetCurrentStatus(s) > 0f).Select(s => s + "=" + a.GetCurrentStatus(s).ToString("0.###")));
        Console.WriteLine("  " + (c.IsLocal ? "local" : "remote") + " character '" + c.characterName + "' view=" + (c.view != null ? c.view.ViewID : 0) + " at " + c.transform.position + ": statuses [" + statuses + "] thorns=" + a.thornCount + " arrows=" + a.arrows.Count);
    }
    // While the roster window is open, the text of every TextMeshProUGUI found is printed with its
    // lines indented.
    if (ModRosterMenu.IsOpen)
        foreach (TextMeshProUGUI text in Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None)) Console.WriteLine("  roster:\n    " + text.text.Replace("\n", "\n    "));
}

// The mod's own objects: its named clones and cover, and what it spawned (Unity names copies "(Clone)").
static bool IsModObject(Transform t) => t.gameObject.scene.IsValid() && (t.name.Contains("TrappedLuggage") || t.name.StartsWith("TL_") || t.name.Contains("(Clone)"));

// A game behaviour's plain state: enabled, and its public fields of simple types or characters.
static string State(MonoBehaviour b)
{
    Type type = b.GetType();
    // Only behaviours from the assembly holding Character, with no namespace or one starting with
    // "Peak", are described; any other gives an empty string, which Show skips.
    if (type.Assembly != typeof(Character).Assembly || (type.Namespace != null && !type.Namespace.StartsWith("Peak"))) return "";
    var parts = new System.Collections.Generic.List<string> { "enabled=" + b.enabled };
    foreach (FieldInfo f in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
    {
        // Fields inherited from a type in another namespace and compiler-made backing fields,
        // whose names contain '<', are left out.
        if (f.DeclaringType.Namespace != type.Namespace || f.Name.Contains('<')) continue;
        object v = f.GetValue(b);
        // Character fields print the character's name; other fields print only when of a simple
        // type, and a field holding nothing matches neither test and is skipped.
        if (v is Character c) parts.Add(f.Name + "=" + (c != null ? c.characterName : "none"));
        else if (v is bool || v is int || v is float || v is Enum || v is string) parts.Add(f.Name + "=" + Convert.ToString(v, CultureInfo.InvariantCulture));
    }
    // The result always starts with "enabled=", so every behaviour that passed the checks above
    // gets a line.
    return string.Join(" ", parts);
}
