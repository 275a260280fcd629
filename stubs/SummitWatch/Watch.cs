// Stand-in for the SummitWatch plug-in, which is not to be had here: the members that the plug-in
// reads by reflection (Watch.Instance, Records, Profile, HostHasMod, Mode, RequestKick, _mini,
// Styles, EvidenceLog.Line), and its English screens drawn through IMGUI: the mini overlay while in
// a room, the panel while Mode is Full (F6 shows or hides it) with its tip, the opened profile and
// a popup after a kick request.
using System;
using System.Collections.Generic;
using BepInEx;
using Photon.Pun;
using UnityEngine;

namespace SummitWatch
{
    public enum WatchMode { Off, Full }

    public sealed class PlayerRecord
    {
        public int Actor;
        public string Name = "";
        public string UserId = "";
        public bool IsHost, IsLocal;
    }

    public static class Styles
    {
        public static GUIStyle Window, Header, Label, Button, Box;

        internal static void Build()
        {
            Window = new GUIStyle(GUI.skin.window) { fontSize = 15 };
            Header = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold };
            Label = new GUIStyle(GUI.skin.label) { fontSize = 14 };
            Button = new GUIStyle(GUI.skin.button) { fontSize = 14 };
            Box = new GUIStyle(GUI.skin.box) { fontSize = 14, wordWrap = true };
        }
    }

    public static class EvidenceLog
    {
        public static void Line(string text) { Console.WriteLine("[SummitWatch evidence] " + text); }
    }

    [BepInPlugin("summitwatch", "Summit Watch", "2.0.0")]
    public sealed class Watch : BaseUnityPlugin
    {
        public static Watch Instance { get; private set; }
        public static WatchMode Mode { get; set; }

        /// <summary>Actor number to record, kept from the room's player list.</summary>
        public readonly Dictionary<int, PlayerRecord> Records = new Dictionary<int, PlayerRecord>();
        public ProfileWindow Profile = new ProfileWindow();
        /// <summary>Whether the room's host runs SummitWatch too.</summary>
        public bool HostHasMod { get; set; }

        private MiniOverlay _mini = new MiniOverlay();
        private bool _styled;
        private Rect _panelRect = new Rect(900f, 80f, 420f, 360f);
        private string _popup;
        private float _popupUntil;

        private void Awake()
        {
            Instance = this;
            Mode = WatchMode.Off;
            Logger.LogInfo("Summit Watch loaded.");
        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.F6)) Mode = Mode == WatchMode.Full ? WatchMode.Off : WatchMode.Full;
            var present = new HashSet<int>();
            foreach (var p in PhotonNetwork.PlayerList)
            {
                present.Add(p.ActorNumber);
                if (!Records.TryGetValue(p.ActorNumber, out var r)) Records[p.ActorNumber] = r = new PlayerRecord { Actor = p.ActorNumber };
                r.Name = p.NickName ?? ""; r.UserId = p.UserId ?? ""; r.IsHost = p.IsMasterClient; r.IsLocal = p.IsLocal;
            }
            foreach (var actor in new List<int>(Records.Keys))
                if (!present.Contains(actor)) Records.Remove(actor);
        }

        private void OnGUI()
        {
            if (!_styled) { Styles.Build(); _mini.Build(); _styled = true; }
            if (PhotonNetwork.InRoom) _mini.Draw(Records.Values);
            if (Mode == WatchMode.Full)
            {
                _panelRect = GUILayout.Window(7301, _panelRect, DrawPanel, "Summit Watch", Styles.Window);
                GUI.Label(new Rect(900f, 450f, 420f, 24f), "Tip: press F6 to show or hide the panel");
            }
            Profile.Draw(this);
            if (_popup != null && Time.unscaledTime < _popupUntil) GUI.Box(new Rect(900f, 20f, 420f, 40f), _popup, Styles.Box);
        }

        private void DrawPanel(int id)
        {
            GUILayout.Label("Players in room", Styles.Header);
            if (!PhotonNetwork.InRoom) GUILayout.Label("Not in a room", Styles.Label);
            foreach (var r in Records.Values)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(r.Name, Styles.Label, GUILayout.Width(140));
                GUILayout.Label(r.IsHost ? "Host" : "Guest", Styles.Label, GUILayout.Width(60));
                if (GUILayout.Button("Profile", Styles.Button)) Profile.Open(r.Actor);
                if (!r.IsLocal && GUILayout.Button("Request kick", Styles.Button)) RequestKick(r);
                GUILayout.EndHorizontal();
            }
            GUILayout.Label(HostHasMod ? "Host runs Summit Watch" : "Host does not run Summit Watch", Styles.Label);
            if (GUILayout.Button("Close")) Mode = WatchMode.Off;
        }

        /// <summary>Asks the host (through the host's SummitWatch) to kick that player.</summary>
        public void RequestKick(PlayerRecord record)
        {
            Console.WriteLine("[SummitWatch] asked the host to kick " + record.Name + " (actor " + record.Actor + ")");
            _popup = "Kick request sent to the host";
            _popupUntil = Time.unscaledTime + 5f;
        }
    }

    /// <summary>The mini overlay: one name and one role a player.</summary>
    public sealed class MiniOverlay
    {
        private GUIStyle _name, _value;

        internal void Build()
        {
            _name = new GUIStyle(GUI.skin.label) { fontSize = 16, clipping = TextClipping.Clip };
            _value = new GUIStyle(GUI.skin.label) { fontSize = 13, clipping = TextClipping.Clip };
        }

        internal void Draw(ICollection<PlayerRecord> records)
        {
            GUI.Box(new Rect(20f, 300f, 220f, 30f + 22f * records.Count), "Summit Watch", Styles.Box);
            float y = 326f;
            foreach (var r in records)
            {
                GUI.Label(new Rect(28f, y, 130f, 22f), r.Name, _name);
                GUI.Label(new Rect(160f, y, 70f, 22f), r.IsLocal ? "You" : r.IsHost ? "Host" : "Guest", _value);
                y += 22f;
            }
        }
    }

    public sealed class ProfileWindow
    {
        private int _actor = -1;
        private Rect _rect = new Rect(900f, 480f, 360f, 200f);

        public void Open(int actor) { _actor = actor; }

        internal void Draw(Watch watch)
        {
            if (_actor < 0) return;
            _rect = GUILayout.Window(7302, _rect, id =>
            {
                if (watch.Records.TryGetValue(_actor, out var r))
                {
                    GUILayout.Label("Name: " + r.Name);
                    GUILayout.Label(r.UserId.Length > 0 ? "Steam ID: " + r.UserId : "Steam ID: Unknown");
                    GUILayout.Label("Actor: " + r.Actor);
                    GUILayout.Label(r.IsHost ? "Role: Host" : "Role: Guest");
                }
                else GUILayout.Label("Player left the room");
                if (GUILayout.Button("Close")) _actor = -1;
            }, "Player profile", Styles.Window);
        }
    }
}
