/*
 * Shares companion robots across a Photon room by reading and writing player custom properties
 * through reflection. Tick first publishes the local companion as up to three pipe-separated
 * strings: main state, cape and squad. It then reads the same three keys from up to 16 other
 * players and creates, updates or removes one remote copy per actor number. Animate, called
 * separately, eases those copies and their squad extras toward the last reported pose. Cape and
 * squad strings repeat the main state's per-room token and sequence, so they are accepted only
 * alongside the main state they were published with. TaskRules holds two pure boolean rules for
 * recalling a companion and holding it for a task.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace VelriRix
{
    internal sealed class RoomSync
    {
        /// <summary>
        /// The three custom-property keys; Publish always writes all three together, and Tick reads
        /// each one separately.
        /// </summary>
        private const string Key = "privelix.companions.v1";
        private const string CapeKey = "privelix.companions.cape.v1";
        private const string SquadKey = "privelix.companions.squad.v1";
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        private Type photon;
        private Type tableType;
        private object room;
        /// <summary>
        /// Incremented once per published main state, so a live publisher never sends the same
        /// string twice in a row.
        /// </summary>
        private int sequence;
        /// <summary>
        /// Random per room and regenerated whenever Tick sees a different room object.
        /// </summary>
        private string token = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Null means nothing has been sent since the last Reset, and "off" means the local
        /// companion was withdrawn; both suppress a repeat "off".
        /// </summary>
        private string lastPublished;
        /// <summary>
        /// Actor number mapped to a main-state string that stayed unchanged for more than 5
        /// seconds; that exact string is ignored until it changes, turns "off" or the player
        /// leaves.
        /// </summary>
        private readonly Dictionary<int, string> expired = new Dictionary<int, string>();
        private readonly Dictionary<int, Remote> remotes = new Dictionary<int, Remote>();
        internal string Status = "Local only";

        /// <summary>
        /// Serves both for peers and for squad extras; extras never use Last or Seen and keep their
        /// own Extras empty.
        /// </summary>
        private sealed class Remote
        {
            internal MiniBot Bot;
            internal string Last;
            internal float Seen;
            internal Vector3 Target;
            internal float Yaw;
            internal readonly Dictionary<int, Remote> Extras = new Dictionary<int, Remote>();
        }

        /// <summary>
        /// Id is the kind's integer value and doubles as the key in Remote.Extras, so each kind
        /// appears at most once per squad.
        /// </summary>
        private sealed class ExtraState
        {
            internal int Id;
            internal Vector3 Position;
            internal float Yaw;
            internal Color Tint;
        }

        internal bool InRoom
        {
            // The type lookup is cached in photon, and the rest of the class relies on this getter
            // having run first; Tick and Withdraw both read it before anything else.
            get
            {
                photon = photon ?? GameBridge.Find("Photon.Pun.PhotonNetwork");
                return GameBridge.Bool(GameBridge.Read(photon, "InRoom"));
            }
        }

        internal int Count { get { return remotes.Count; } }

        /// <summary>
        /// bots[0] is the local companion and bots[1..5] are squad extras; p supplies colours and
        /// accessory flags, and stay is published as-is.
        /// </summary>
        internal void Tick(bool enabled, string scene, IList<MiniBot> bots, Profile p, bool stay)
        {
            if (!InRoom)
            {
                Reset();
                Status = "Offline / local";
                return;
            }

            // Rooms are compared by reference, so a new room object clears remote copies and
            // restarts the token and sequence.
            object currentRoom = GameBridge.Read(photon, "CurrentRoom");
            if (currentRoom != room)
            {
                Reset();
                room = currentRoom;
                token = Guid.NewGuid().ToString("N");
                sequence = 0;
            }

            try
            {
                if (!enabled)
                {
                    // Sends "off" once, and only after real state went out; Publish's defaults
                    // also clear the cape and squad keys.
                    if (lastPublished != null && lastPublished != "off" && Publish("off"))
                        lastPublished = "off";
                    ResetVisuals();
                    Status = "Sync disabled";
                    return;
                }

                string localState = "off";
                string localCape = "off";
                string localSquad = "off";
                MiniBot localBot = bots.Count > 0 ? bots[0] : null;
                if (localBot != null && localBot.Root != null)
                {
                    Transform transform = localBot.Root.transform;
                    Color tint = p.ColorFor(localBot.Kind);
                    // Sixteen fields: token, sequence, scene without pipes, x, y, z, yaw, r, g, b,
                    // scale, lamp, glow, hat, label, stay; Receive checks this count and field
                    // order.
                    localState = token + "|" + (++sequence).ToString(Invariant) + "|" + scene.Replace("|", "") + "|" + F(transform.position.x) + "|" + F(transform.position.y) + "|" + F(transform.position.z) + "|" + F(transform.eulerAngles.y) + "|" + F(tint.r) + "|" + F(tint.g) + "|" + F(tint.b) + "|" + F(transform.localScale.x) + "|" + (p.Lamp.Value ? "1" : "0") + "|" + (p.Glow.Value ? "1" : "0") + "|" + (p.Hat.Value ? "1" : "0") + "|" + p.Label + "|" + (stay ? "1" : "0");
                    // A seventeenth field carries the kind only for non-default kinds, which keeps
                    // the default message at 16 fields.
                    if (localBot.Kind != CompanionKind.MiniSemibot) localState += "|" + ((int)localBot.Kind).ToString(Invariant);
                    if (p.Cape.Value)
                    {
                        Color capeColor = p.CapeColor;
                        localCape = string.Join("|", new string[] { token, sequence.ToString(Invariant), F(capeColor.r), F(capeColor.g), F(capeColor.b) });
                    }
                    // A squad goes out only with exactly six bots led by a MiniSemibot, giving
                    // token, sequence and five entries of eight comma fields, which makes the
                    // seven parts ApplySquad requires.
                    if (bots.Count == 6 && localBot.Kind == CompanionKind.MiniSemibot)
                    {
                        List<string> squad = new List<string> { token, sequence.ToString(Invariant) };
                        for (int index = 1; index < bots.Count; index++)
                        {
                            MiniBot extra = bots[index];
                            Transform extraTransform = extra.Root.transform;
                            Color extraColor = p.ColorFor(extra.Kind);
                            squad.Add(string.Join(",", new string[] { ((int)extra.Kind).ToString(Invariant), F(extraTransform.position.x), F(extraTransform.position.y), F(extraTransform.position.z), F(extraTransform.eulerAngles.y), F(extraColor.r), F(extraColor.g), F(extraColor.b) }));
                        }
                        localSquad = string.Join("|", squad);
                    }
                }
                // While both the new and the last state are "off", nothing is resent; any live
                // state is published on every call because the sequence changes.
                bool published = (localState == "off" && lastPublished == "off") || Publish(localState, localCape, localSquad);
                if (published) lastPublished = localState;

                IEnumerable others = GameBridge.Read(photon, "PlayerListOthers") as IEnumerable;
                HashSet<int> seen = new HashSet<int>();
                if (others != null)
                {
                    foreach (object player in others)
                    {
                        // Caps processing at 16 players; later players never enter seen and are
                        // pruned below.
                        if (seen.Count >= 16) break;
                        object actor = GameBridge.Read(player, "ActorNumber");
                        if (!(actor is int id)) continue;
                        seen.Add(id);
                        object properties = GameBridge.Read(player, "CustomProperties");
                        string value = null;
                        string capeValue = null;
                        string squadValue = null;
                        if (properties != null)
                        {
                            // Reads the indexer that takes an object key; a missing key or a
                            // lookup error leaves that value null.
                            PropertyInfo item = properties.GetType().GetProperty("Item", new Type[] { typeof(object) });
                            if (item != null)
                            {
                                try { value = item.GetValue(properties, new object[] { Key }) as string; } catch { }
                                try { capeValue = item.GetValue(properties, new object[] { CapeKey }) as string; } catch { }
                                try { squadValue = item.GetValue(properties, new object[] { SquadKey }) as string; } catch { }
                            }
                        }
                        // Squad data is honoured only for the first six players processed, and the
                        // rest get null, which clears their extras; a false result removes the
                        // peer.
                        if (!Receive(id, value, capeValue, seen.Count <= 6 ? squadValue : null, scene)) Remove(id);
                    }
                }
                foreach (int id in new List<int>(remotes.Keys)) if (!seen.Contains(id)) Remove(id);
                foreach (int id in new List<int>(expired.Keys)) if (!seen.Contains(id)) expired.Remove(id);
                Status = published ? "Room sync • " + Count + " peers" : "Room sync unavailable";
            }
            catch (Exception error)
            {
                Status = "Sync unavailable: " + error.GetType().Name;
                ResetVisuals();
            }
        }

        /// <summary>
        /// Invariant culture with at most three decimals; for example 12.34567 becomes "12.346" and
        /// 2.0 becomes "2".
        /// </summary>
        private static string F(float v)
        {
            return v.ToString("0.###", Invariant);
        }

        /// <summary>
        /// Rejects text that does not parse and values that parse to NaN or infinity.
        /// </summary>
        private static bool Num(string s, out float f)
        {
            return float.TryParse(s, NumberStyles.Float, Invariant, out f) && !float.IsNaN(f) && !float.IsInfinity(f);
        }

        /// <summary>
        /// Returns false when the peer should not be shown, and the caller then removes it.
        /// </summary>
        private bool Receive(int id, string raw, string capeRaw, string squadRaw, string scene)
        {
            // An empty, oversized or "off" value also clears any expired mark, so the next real
            // state is accepted fresh.
            if (string.IsNullOrEmpty(raw) || raw.Length > 512 || raw == "off") { expired.Remove(id); return false; }
            string expiredRaw;
            if (expired.TryGetValue(id, out expiredRaw))
            {
                if (expiredRaw == raw) return false;
                expired.Remove(id);
            }
            string[] parts = raw.Split('|');
            // A peer in a different scene from the local one counts as invalid and is removed.
            if ((parts.Length != 16 && parts.Length != 17) || parts[2] != scene.Replace("|", "")) return false;
            CompanionKind kind = CompanionKind.MiniSemibot;
            if (parts.Length == 17 && !CompanionCatalog.TryWireKind(parts[16], out kind)) return false;
            float x, y, z, yaw, r, g, b, scale;
            if (!(Num(parts[3], out x) && Num(parts[4], out y) && Num(parts[5], out z) && Num(parts[6], out yaw) && Num(parts[7], out r) && Num(parts[8], out g) && Num(parts[9], out b) && Num(parts[10], out scale))) return false;
            if (Mathf.Abs(x) > 10000f || Mathf.Abs(y) > 10000f || Mathf.Abs(z) > 10000f) return false;
            Vector3 position = new Vector3(x, y, z);
            Remote peer;
            // A kind change cannot be applied in place, so the old bot is disposed and rebuilt.
            if (remotes.TryGetValue(id, out peer) && peer.Bot.Kind != kind)
            {
                Remove(id);
                peer = null;
            }
            if (peer == null)
            {
                // Last starts null, so a new peer always takes the update branch below on this
                // first pass.
                peer = new Remote { Bot = new MiniBot(position, kind), Seen = Time.unscaledTime };
                remotes.Add(id, peer);
            }
            // An identical string means the sender stopped advancing its sequence; for example,
            // with the last change at t=10 the peer stays until t=15, but a read at t=15.2 marks
            // it expired and hides it until the string changes.
            if (raw == peer.Last)
            {
                if (Time.unscaledTime - peer.Seen <= 5f)
                {
                    ApplyCape(peer.Bot, capeRaw, parts);
                    ApplySquad(peer, squadRaw, capeRaw, parts, scale);
                    return true;
                }
                expired[id] = raw;
                return false;
            }
            peer.Last = raw;
            peer.Seen = Time.unscaledTime;
            peer.Target = position;
            peer.Yaw = yaw;
            // Colour channels are clamped to 0..1 and scale to 0.6..1.4, so a sent scale of 2
            // becomes 1.4; fields 11 to 13 are the lamp, glow and hat flags.
            peer.Bot.Apply(new Color(Mathf.Clamp01(r), Mathf.Clamp01(g), Mathf.Clamp01(b)), Mathf.Clamp(scale, 0.6f, 1.4f), parts[11] == "1", parts[12] == "1", parts[13] == "1");
            ApplyCape(peer.Bot, capeRaw, parts);
            ApplySquad(peer, squadRaw, capeRaw, parts, scale);
            return true;
        }

        private static void ClearExtras(Remote peer)
        {
            foreach (Remote extra in peer.Extras.Values) extra.Bot.Dispose();
            peer.Extras.Clear();
        }

        private void ApplySquad(Remote peer, string raw, string capeRaw, string[] state, float size)
        {
            // A non-default leader kind or a missing or oversized squad value clears every extra.
            if (peer.Bot.Kind != CompanionKind.MiniSemibot || string.IsNullOrEmpty(raw) || raw.Length > 1400 || raw == "off") { ClearExtras(peer); return; }
            string[] parts = raw.Split('|');
            // Token and sequence must match the main state, so a squad string from another publish
            // is dropped.
            if (parts.Length != 7 || parts[0] != state[0] || parts[1] != state[1]) { ClearExtras(peer); return; }
            List<ExtraState> states = new List<ExtraState>();
            HashSet<int> ids = new HashSet<int>();
            for (int index = 2; index < parts.Length; index++)
            {
                string[] fields = parts[index].Split(',');
                CompanionKind kind;
                float x, y, z, yaw, r, g, b;
                // Any malformed entry, unknown kind, repeated kind or coordinate beyond ±10000
                // discards the whole squad instead of applying part of it.
                if (fields.Length != 8 || !CompanionCatalog.TryWireKind(fields[0], out kind) || !ids.Add((int)kind) || !Num(fields[1], out x) || !Num(fields[2], out y) || !Num(fields[3], out z) || !Num(fields[4], out yaw) || !Num(fields[5], out r) || !Num(fields[6], out g) || !Num(fields[7], out b) || Mathf.Abs(x) > 10000f || Mathf.Abs(y) > 10000f || Mathf.Abs(z) > 10000f)
                {
                    ClearExtras(peer); return;
                }
                states.Add(new ExtraState { Id = (int)kind, Position = new Vector3(x, y, z), Yaw = yaw, Tint = new Color(Mathf.Clamp01(r), Mathf.Clamp01(g), Mathf.Clamp01(b)) });
            }
            // Every squad that gets here names kinds 1 to 5 once each, so each extra is reused
            // and none is left over from an earlier squad.
            foreach (ExtraState entry in states)
            {
                Remote extra;
                if (!peer.Extras.TryGetValue(entry.Id, out extra))
                {
                    extra = new Remote { Bot = new MiniBot(entry.Position, (CompanionKind)entry.Id) };
                    peer.Extras.Add(entry.Id, extra);
                }
                extra.Target = entry.Position;
                extra.Yaw = entry.Yaw;
                // Extras take the leader's clamped size, accessory flags and cape, and use only
                // their own colour and pose.
                extra.Bot.Apply(entry.Tint, Mathf.Clamp(size, 0.6f, 1.4f), state[11] == "1", state[12] == "1", state[13] == "1");
                ApplyCape(extra.Bot, capeRaw, state);
            }
        }

        private static void ApplyCape(MiniBot bot, string value, string[] state)
        {
            // A cape is shown only for five fields whose token and sequence match the main state;
            // every other case hides it.
            if (!string.IsNullOrEmpty(value) && value.Length <= 128)
            {
                string[] parts = value.Split('|');
                float r, g, b;
                if (parts.Length == 5 && parts[0] == state[0] && parts[1] == state[1] && Num(parts[2], out r) && Num(parts[3], out g) && Num(parts[4], out b))
                {
                    bot.SetCape(true, new Color(Mathf.Clamp01(r), Mathf.Clamp01(g), Mathf.Clamp01(b)));
                    return;
                }
            }
            bot.SetCape(false, Color.red);
        }

        internal void Animate()
        {
            // Remote copies never move in Tick; they reach their target only through repeated
            // calls here.
            foreach (Remote peer in remotes.Values)
            {
                AnimatePeer(peer);
                foreach (Remote extra in peer.Extras.Values) AnimatePeer(extra);
            }
        }

        private static void AnimatePeer(Remote peer)
        {
            if (peer.Bot.Root == null) return;
            Transform bot = peer.Bot.Root.transform;
            // Measured before moving, so the walk animation reflects the distance still to cover
            // at the start of the step.
            bool moving = Vector3.Distance(bot.position, peer.Target) > 0.12f;
            // Jumps beyond 8 units snap to the target; otherwise each call covers deltaTime×10 of
            // the remaining gap, about a sixth of it at 60 frames per second.
            bot.position = Vector3.Distance(bot.position, peer.Target) > 8f ? peer.Target : Vector3.Lerp(bot.position, peer.Target, Mathf.Clamp01(Time.deltaTime * 10f));
            bot.rotation = Quaternion.Slerp(bot.rotation, Quaternion.Euler(0f, peer.Yaw, 0f), Mathf.Clamp01(Time.deltaTime * 10f));
            peer.Bot.Animate(Time.time, moving);
        }

        /// <summary>
        /// Builds a Photon Hashtable through reflection, then calls the first public
        /// SetCustomProperties whose first parameter is that type, filling any other parameters
        /// with their defaults or null.
        /// </summary>
        private bool Publish(string value, string capeValue = "off", string squadValue = "off")
        {
            object player = GameBridge.Read(photon, "LocalPlayer");
            if (player == null) return false;
            tableType = tableType ?? GameBridge.Find("ExitGames.Client.Photon.Hashtable");
            if (tableType == null) return false;
            object table = Activator.CreateInstance(tableType);
            PropertyInfo item = tableType.GetProperty("Item", new Type[] { typeof(object) });
            if (item == null) return false;
            item.SetValue(table, value, new object[] { Key });
            item.SetValue(table, capeValue, new object[] { CapeKey });
            item.SetValue(table, squadValue, new object[] { SquadKey });
            foreach (MethodInfo method in player.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public))
            {
                if (method.Name != "SetCustomProperties") continue;
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length < 1 || parameters[0].ParameterType != tableType) continue;
                object[] args = new object[parameters.Length];
                args[0] = table;
                for (int index = 1; index < args.Length; index++) args[index] = parameters[index].HasDefaultValue ? parameters[index].DefaultValue : null;
                object result = method.Invoke(player, args);
                // A false boolean result reports failure, while a void or non-boolean result
                // counts as success; with no matching overload the method returns false.
                return !(result is bool succeeded) || succeeded;
            }
            return false;
        }

        internal void Withdraw()
        {
            // Errors are swallowed so that withdrawing can never throw.
            try { if (InRoom && lastPublished != null && lastPublished != "off" && Publish("off")) lastPublished = "off"; }
            catch { }
        }

        private void Remove(int id)
        {
            Remote peer;
            // Extras are disposed before the leader so that none outlive their peer entry.
            if (remotes.TryGetValue(id, out peer)) { ClearExtras(peer); peer.Bot.Dispose(); remotes.Remove(id); }
        }

        private void ResetVisuals()
        {
            foreach (int id in new List<int>(remotes.Keys)) Remove(id);
        }

        internal void Reset()
        {
            ResetVisuals();
            expired.Clear();
            // Clearing room makes the next Tick inside a room treat it as new and issue a fresh
            // token and sequence.
            room = null;
            lastPublished = null;
        }
    }

    internal static class TaskRules
    {
        /// <summary>
        /// A manual recall always wins; otherwise an auto recall needs no stay and no task, and
        /// either more than 12 units from home or more than 3 stuck. For example, distance 15 with
        /// auto on, not staying and no task gives true.
        /// </summary>
        internal static bool ShouldRecall(bool manual, bool staying, bool auto, bool task, float homeDistance, float stuck)
        {
            return manual || (!staying && auto && !task && (homeDistance > 12f || stuck > 3f));
        }

        internal static bool HoldForTask(bool assigned, bool hasDestination, bool chasing, bool manualRecall)
        {
            // Holds only an assigned companion that has no destination, is not chasing and has no
            // manual recall pending.
            return assigned && !hasDestination && !chasing && !manualRecall;
        }
    }

}
