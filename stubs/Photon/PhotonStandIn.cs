// Stand-in for the Photon servers and the other peers (Photon.Pun): drives the local peer's room and plays the other actors' part; not part of PUN.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace Photon.Pun
{
    public static class PhotonStandIn
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public static Action<string> Log = Console.WriteLine;

        // Creates a room: the local player is actor 1 and master.
        public static void Host() => Enter(1, 1, null);

        // Joins a room whose master is another actor.
        public static void Join(int localActor = 2, int masterActor = 1, string masterName = "Host")
        {
            if (localActor == masterActor) throw new ArgumentException("Join: the master must be another actor; use Host() to create a room.");
            Enter(localActor, masterActor, masterName);
        }

        static void Enter(int local, int master, string masterName)
        {
            if (local < 1 || master < 1) throw new ArgumentException("Actor numbers start at 1.");
            if (PhotonNetwork.inRoom) { Log($"[Photon] already in a room as actor {PhotonNetwork.LocalPlayer.ActorNumber}"); return; }
            PhotonNetwork.players.Clear();
            PhotonNetwork.LocalPlayer.ActorNumber = local;
            PhotonNetwork.players[local] = PhotonNetwork.LocalPlayer;
            if (master != local) PhotonNetwork.players[master] = new Player(master, masterName, false);
            PhotonNetwork.masterActor = master;
            PhotonNetwork.inRoom = true;
            Log(local == master ? $"[Photon] created room as actor {local} (master)" : $"[Photon] joined room as actor {local}, master is actor {master}");
            if (local == master) PhotonNetwork.Each<IMatchmakingCallbacks>(t => t.OnCreatedRoom());
            PhotonNetwork.Each<IMatchmakingCallbacks>(t => t.OnJoinedRoom());
        }

        public static void Leave()
        {
            if (!PhotonNetwork.inRoom) { Log("[Photon] not in a room"); return; }
            int me = PhotonNetwork.LocalPlayer.ActorNumber;
            PhotonNetwork.DestroyLocally(v => v.isRuntimeInstantiated || (v.CreatorActorNr != 0 && v.CreatorActorNr != me));
            PhotonNetwork.ResetViewIds();
            PhotonNetwork.inRoom = false;
            PhotonNetwork.players.Clear();
            PhotonNetwork.masterActor = 0;
            PhotonNetwork.LocalPlayer.ActorNumber = -1;
            Log("[Photon] left room");
            PhotonNetwork.Each<IMatchmakingCallbacks>(t => t.OnLeftRoom());
        }

        public static void PeerEnters(int actor, string name)
        {
            if (!PhotonNetwork.inRoom || actor < 1 || PhotonNetwork.players.ContainsKey(actor)) {
                Log($"[Photon] actor {actor} cannot enter: " + (PhotonNetwork.inRoom ? "taken or invalid actor number" : "not in a room"));
                return;
            }
            var p = new Player(actor, name, false);
            PhotonNetwork.players[actor] = p;
            Log($"[Photon] actor {actor} '{name}' entered the room");
            PhotonNetwork.Each<IInRoomCallbacks>(t => t.OnPlayerEnteredRoom(p));
        }

        public static void PeerLeaves(int actor)
        {
            Player p = null;
            if (!PhotonNetwork.inRoom || !PhotonNetwork.players.TryGetValue(actor, out p) || p.IsLocal) {
                Log($"[Photon] actor {actor} cannot leave: " + (p != null ? "it is the local player (use Leave)" : "not in the room"));
                return;
            }
            PhotonNetwork.players.Remove(actor);
            Log($"[Photon] actor {actor} '{p.NickName}' left the room");
            if (actor == PhotonNetwork.masterActor) {
                PhotonNetwork.masterActor = PhotonNetwork.players.Keys.First();
                Player m = PhotonNetwork.MasterClient;
                Log($"[Photon] master is now actor {m.ActorNumber}");
                PhotonNetwork.Each<IInRoomCallbacks>(t => t.OnMasterClientSwitched(m));
            }
            PhotonNetwork.Each<IInRoomCallbacks>(t => t.OnPlayerLeftRoom(p));
            // This stub always destroys the leaving actor's objects, while in PUN this depends on
            // the room's CleanupCacheOnLeave option, which is on by default.
            PhotonNetwork.DestroyLocally(v => v.CreatorActorNr == actor);
        }

        // An event from another actor arrives (the example's `event SENDER CODE ITEM…`).
        public static void Deliver(int sender, byte code, object[] content)
        {
            if (!PhotonNetwork.inRoom || !PhotonNetwork.players.ContainsKey(sender)) {
                Log($"[Photon] event from actor {sender} dropped: " + (PhotonNetwork.inRoom ? "no such actor in the room" : "not in a room"));
                return;
            }
            Dispatch(sender, code, content);
        }

        internal static void Dispatch(int sender, byte code, object content)
        {
            var ev = new EventData { Code = code, Sender = sender, CustomData = content };
            PhotonNetwork.Each<IOnEventCallback>(t => t.OnEvent(ev));
        }

        public static void Reset()
        {
            PhotonNetwork.inRoom = false;
            PhotonNetwork.masterActor = 0;
            PhotonNetwork.players.Clear();
            PhotonNetwork.targets.Clear();
            PhotonNetwork.views.Clear();
            PhotonNetwork.ResetViewIds();
            PhotonNetwork.LocalPlayer = new Player(-1, "", true);
            PhotonNetwork.PrefabPool = new DefaultPool();
        }

        // Event items, one a word: "quoted strings", b<N> bytes, plain ints, <float>f floats, true/false, null.
        internal static string FormatItems(object[] items) => string.Join(" ", items.Select(FormatItem));

        static string FormatItem(object v) => v switch {
            null => "null",
            string s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r") + "\"",
            byte b => "b" + b.ToString(Inv),
            int i => i.ToString(Inv),
            float f => f.ToString("R", Inv) + "f",
            bool b => b ? "true" : "false",
            _ => throw new ArgumentException($"An event item of type {v.GetType().Name} has no text form here (strings, bytes, ints, floats, bools).")
        };

        // For RPC log lines: event items as above, views by id, anything else as it prints.
        internal static string Show(object v) => v switch {
            null or string or byte or int or float or bool => FormatItem(v),
            PhotonView pv => "view " + pv.ViewID,
            _ => v.ToString()
        };

        public static object[] ParseItems(string text)
        {
            var items = new List<object>();
            int i = 0;
            while (true) {
                while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
                if (i >= text.Length) return items.ToArray();
                if (text[i] == '"') {
                    var sb = new StringBuilder();
                    for (i++; i < text.Length && text[i] != '"'; i++) {
                        char c = text[i];
                        if (c == '\\' && i + 1 < text.Length) c = text[++i] switch { 'n' => '\n', 'r' => '\r', char e => e };
                        sb.Append(c);
                    }
                    if (i >= text.Length) throw new FormatException("Unterminated string in event items: " + text);
                    i++;
                    items.Add(sb.ToString());
                    continue;
                }
                int start = i;
                while (i < text.Length && !char.IsWhiteSpace(text[i])) i++;
                items.Add(ParseItem(text.Substring(start, i - start)));
            }
        }

        static object ParseItem(string t)
        {
            try {
                return t switch {
                    "null" => null,
                    "true" => true,
                    "false" => false,
                    _ when t[0] == 'b' => byte.Parse(t.Substring(1), NumberStyles.None, Inv),
                    _ when t.EndsWith("f") => float.Parse(t.Substring(0, t.Length - 1), NumberStyles.Float, Inv),
                    _ => (object)int.Parse(t, NumberStyles.AllowLeadingSign, Inv)
                };
            } catch (Exception e) when (e is FormatException || e is OverflowException) {
                throw new FormatException($"Bad event item '{t}': strings in quotes, b<N> bytes, ints, <N>f floats, true/false.");
            }
        }
    }
}
