// The example that does the hosts' part, and no more: in the game folder given as its argument (else
// the current folder) it loads SummitWatch, then the plug-in, as the mod loader would, then reads one
// command a line from standard input (see README.md), runs frames and prints what they draw.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Host
{
    public sealed class Session
    {
        private const float FrameSeconds = 0.1f;
        /// <summary>Real time that a waited frame takes, so that work on other threads goes on.</summary>
        private const int WaitFrameMilliseconds = 10;
        private readonly TextWriter _out;

        /// <summary>The game's and SummitWatch's assemblies are in before any plug-in wakes.</summary>
        public Session(string gameDir, TextWriter output)
        {
            _out = output;
            Paths.GameRootPath = Path.GetFullPath(gameDir);
            _out.WriteLine("[Loader] game assemblies: " + typeof(PlayerHandler).Assembly.GetName().Name + ", " + typeof(PhotonNetwork).Assembly.GetName().Name);
            // The BepInEx chain loader finds plug-ins by scanning its plugins folder and orders
            // them by declared dependencies; this stub loads exactly these two assemblies, in this
            // order.
            foreach (var name in new[] { "SummitWatch", "SummitWatchCN" }) LoadPlugins(Assembly.Load(name));
        }

        private void LoadPlugins(Assembly asm)
        {
            foreach (var type in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null) continue;
                _out.WriteLine("[Loader] loading " + meta.Name + " " + meta.Version);
                // BepInEx adds every plug-in as a component of one shared manager GameObject; here
                // each plug-in gets its own GameObject, named after its GUID.
                new GameObject(meta.GUID).AddComponent(type);
            }
        }

        /// <summary>Runs one command; false once it was quit.</summary>
        public bool Run(string line)
        {
            var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            var room = PhotonNetwork.CurrentRoom;
            switch (words[0])
            {
                case "room":
                    var me = new Photon.Realtime.Player(1, "Me", "76561198000000001", true);
                    var newRoom = new Room(words[1]) { MasterClientId = words.Contains("client") ? 0 : 1 };
                    PhotonNetwork.JoinRoom(newRoom, me);
                    PlayerHandler.Spawn(me);
                    break;
                case "join":
                    var p = new Photon.Realtime.Player(int.Parse(words[1]), words[2], words[3] == "-" ? null : words[3], false)
                    { IgnoresKicks = words.Contains("ignores-kicks") };
                    room.AddPlayer(p);
                    if (words.Contains("host")) room.MasterClientId = p.ActorNumber;
                    PlayerHandler.Spawn(p);
                    _out.WriteLine("[Photon] " + p.NickName + " (actor " + p.ActorNumber + ") joined room " + room.Name);
                    break;
                case "leave": room.RemovePlayer(int.Parse(words[1])); break;
                case "kick": PlayerHandler.Kick(int.Parse(words[1])); break;
                case "hostmod": SummitWatch.Watch.Instance.HostHasMod = words[1] == "on"; break;
                case "key": EngineLoop.Frame(FrameSeconds, Enum.Parse<KeyCode>(words[1])); break;
                case "click":
                    int n = 1;
                    bool numbered = words.Length > 2 && int.TryParse(words[words.Length - 1], out n);
                    GUIRecorder.ClickText = string.Join(" ", words.Skip(1).Take(words.Length - (numbered ? 2 : 1)));
                    GUIRecorder.ClickIndex = numbered ? n : 1;
                    EngineLoop.Frame(FrameSeconds);
                    break;
                case "type":
                    GUIRecorder.TypeIndex = int.Parse(words[1]);
                    GUIRecorder.TypeText = string.Join(" ", words.Skip(2));
                    EngineLoop.Frame(FrameSeconds);
                    break;
                case "wait":
                    var frames = (int)Math.Round(double.Parse(words[1], CultureInfo.InvariantCulture) / FrameSeconds);
                    for (int i = 0; i < frames; i++) { EngineLoop.Frame(FrameSeconds); Thread.Sleep(WaitFrameMilliseconds); }
                    break;
                case "show":
                    EngineLoop.Frame(FrameSeconds);
                    // One write, so that log lines from other threads do not land inside a frame.
                    _out.Write(string.Concat(GUIRecorder.Drawn.Select(c => c + "\n")));
                    break;
                case "players":
                    foreach (var pl in PhotonNetwork.PlayerList)
                    {
                        var ch = PlayerHandler.GetPlayerCharacter(pl);
                        var av = PlayerHandler.GetPlayer(pl);
                        _out.WriteLine(pl.ActorNumber + " " + pl.NickName + " " + (pl.UserId ?? "-")
                            + " muted=" + (ch != null && ch.data.isMuted ? "yes" : "no")
                            + " hidden=" + (av != null && !av.gameObject.activeSelf ? "yes" : "no"));
                    }
                    break;
                case "quit":
                    EngineLoop.DestroyAll();
                    return false;
                default:
                    _out.WriteLine("unknown command: " + line);
                    break;
            }
            return true;
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            var session = new Session(args.Length > 0 ? args[0] : Directory.GetCurrentDirectory(), Console.Out);
            string line;
            while ((line = Console.ReadLine()) != null)
                if (!session.Run(line)) return 0;
            session.Run("quit");
            return 0;
        }
    }
}
