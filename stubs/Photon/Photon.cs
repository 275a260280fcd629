// Stand-in for the game's networking library (Photon PUN / Realtime), which has no server here: one
// room held on this machine, its players and host, leaving it, and the host closing a player's
// connection. A kicked player leaves on a later frame, unless that player ignores kicks (as a cheat
// menu does). Joining and the other players' comings and goings are the example's part (stubs/Host).
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime
{
    public sealed class Player
    {
        internal Room Room;

        public int ActorNumber { get; }
        public string NickName { get; set; }
        public string UserId { get; }
        public bool IsLocal { get; }
        public bool IsInactive { get; set; }
        /// <summary>This player's client stays in the room when kicked.</summary>
        public bool IgnoresKicks { get; set; }
        public bool IsMasterClient => Room != null && Room.MasterClientId == ActorNumber;

        /// <summary>
        /// What this player's client does when told to leave (a kick, or its connection closed by
        /// the host): it leaves on a later frame, unless it ignores kicks.
        /// </summary>
        public void RequestLeave()
        {
            Photon.Pun.PhotonNetwork.Kicked.Add(new KeyValuePair<int, int>(ActorNumber, Time.frameCount));
        }

        public Player(int actorNumber, string nickName, string userId, bool isLocal)
        {
            ActorNumber = actorNumber; NickName = nickName; UserId = userId; IsLocal = isLocal;
        }
    }

    public sealed class Room
    {
        private readonly SortedDictionary<int, Player> _players = new SortedDictionary<int, Player>();

        public string Name { get; }
        /// <summary>The actor number of the room's host.</summary>
        public int MasterClientId { get; set; }
        internal IEnumerable<Player> Players => _players.Values;

        public Room(string name) { Name = name; }

        /// <summary>The player with that actor number; an inactive one only when asked for.</summary>
        public Player GetPlayer(int actorNumber, bool includeInactive = false)
        {
            return _players.TryGetValue(actorNumber, out var p) && (includeInactive || !p.IsInactive) ? p : null;
        }

        public void AddPlayer(Player player)
        {
            player.Room = this;
            _players[player.ActorNumber] = player;
        }

        public bool RemovePlayer(int actorNumber)
        {
            if (!_players.TryGetValue(actorNumber, out var p)) return false;
            _players.Remove(actorNumber);
            p.Room = null;
            Console.WriteLine("[Photon] " + p.NickName + " (actor " + actorNumber + ") left room " + Name);
            return true;
        }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        /// <summary>Kicked actors, with the frame in which the kick was sent.</summary>
        internal static readonly List<KeyValuePair<int, int>> Kicked = new List<KeyValuePair<int, int>>();
        private static KickHandler _handler;

        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => InRoom && LocalPlayer != null && LocalPlayer.IsMasterClient;
        public static Player[] PlayerList => InRoom ? CurrentRoom.Players.ToArray() : new Player[0];
        public static Player[] PlayerListOthers => PlayerList.Where(p => !p.IsLocal).ToArray();

        /// <summary>The local player enters the room, leaving any other first.</summary>
        public static void JoinRoom(Room room, Player localPlayer)
        {
            if (InRoom) LeaveRoom(false);
            LocalPlayer = localPlayer;
            room.AddPlayer(localPlayer);
            CurrentRoom = room;
            if (_handler == null)
            {
                var go = new GameObject("PhotonMono") { hideFlags = HideFlags.HideAndDontSave };
                _handler = go.AddComponent<KickHandler>();
            }
            Console.WriteLine("[Photon] joined room " + room.Name + (IsMasterClient ? " as its host" : ""));
        }

        public static bool LeaveRoom(bool becomeInactive = true)
        {
            if (!InRoom) return false;
            var room = CurrentRoom;
            CurrentRoom = null;
            Kicked.Clear();
            room.RemovePlayer(LocalPlayer.ActorNumber);
            return true;
        }

        /// <summary>Only the host may close another player's connection.</summary>
        public static bool CloseConnection(Player kickPlayer)
        {
            if (!IsMasterClient || kickPlayer == null || kickPlayer.IsLocal) return false;
            Console.WriteLine("[Photon] CloseConnection: " + kickPlayer.NickName + " (actor " + kickPlayer.ActorNumber + ")");
            kickPlayer.RequestLeave();
            return true;
        }

        internal static void ServiceKicks()
        {
            foreach (var kick in Kicked.ToArray())
            {
                if (kick.Value >= Time.frameCount) continue;
                Kicked.Remove(kick);
                var p = InRoom ? CurrentRoom.GetPlayer(kick.Key, true) : null;
                if (p != null && !p.IgnoresKicks) CurrentRoom.RemovePlayer(kick.Key);
            }
        }

        private sealed class KickHandler : MonoBehaviour
        {
            private void Update() { ServiceKicks(); }
            private void OnDestroy() { _handler = null; }
        }
    }
}
