// Stand-in for the networking library: a room is a folder that every player in it shares, and
// each player's custom properties are one file in it, so two host processes on this machine can
// play in the same room. Nothing goes over a network.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    /// <summary>Keys to values; a missing key reads as null.</summary>
    public sealed class Hashtable
    {
        internal readonly Dictionary<object, object> Entries = new Dictionary<object, object>();
        public object this[object key] { get => Entries.TryGetValue(key, out var v) ? v : null; set => Entries[key] = value; }
    }
}

namespace Photon.Realtime
{
    using ExitGames.Client.Photon;

    public sealed class Room { internal string Folder; }

    /// <summary>A player in a room; its properties live in "actor.txt" in the room folder.</summary>
    public sealed class Player
    {
        private readonly string file;
        public int ActorNumber { get; }
        internal Player(string folder, int actor) { ActorNumber = actor; file = Path.Combine(folder, actor + ".txt"); }
        public Hashtable CustomProperties
        {
            get
            {
                var table = new Hashtable();
                if (File.Exists(file)) foreach (var line in File.ReadAllLines(file)) { int tab = line.IndexOf('\t'); if (tab > 0) table[line.Substring(0, tab)] = line.Substring(tab + 1); }
                return table;
            }
        }
        /// <summary>Merges the given keys into the player's file; a null value removes a key.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            var all = CustomProperties;
            foreach (var p in propertiesToSet.Entries) if (p.Value == null) all.Entries.Remove(p.Key); else all[p.Key] = p.Value;
            File.WriteAllLines(file, all.Entries.Select(p => p.Key + "\t" + p.Value));
            return true;
        }
        internal void Leave() { File.Delete(file); }
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;

    public class PhotonView : MonoBehaviour
    {
        public bool IsMine { get; set; } = true;
        public int ViewID { get; set; }
        public List<Component> ObservedComponents { get; } = new List<Component>();
    }

    /// <summary>Offline until the host creates or joins a room folder.</summary>
    public static class PhotonNetwork
    {
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient { get; private set; }
        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; private set; }
        /// <summary>Every other player whose file is in the room folder.</summary>
        public static Player[] PlayerListOthers => !InRoom ? new Player[0] :
            Directory.GetFiles(CurrentRoom.Folder, "*.txt").Select(f => int.TryParse(Path.GetFileNameWithoutExtension(f), out int a) ? a : 0)
                .Where(a => a > 0 && a != LocalPlayer.ActorNumber).OrderBy(a => a).Select(a => new Player(CurrentRoom.Folder, a)).ToArray();

        /// <summary>The creator is master client and actor 1; a joiner takes the next free number.</summary>
        internal static void Join(string folder, bool create)
        {
            Leave(); Directory.CreateDirectory(folder);
            int actor = 1; while (File.Exists(Path.Combine(folder, actor + ".txt"))) actor++;
            CurrentRoom = new Room { Folder = folder }; IsMasterClient = create;
            LocalPlayer = new Player(folder, actor); LocalPlayer.SetCustomProperties(new ExitGames.Client.Photon.Hashtable());
        }

        internal static void Leave()
        {
            LocalPlayer?.Leave(); LocalPlayer = null; CurrentRoom = null; IsMasterClient = false;
        }
    }
}
