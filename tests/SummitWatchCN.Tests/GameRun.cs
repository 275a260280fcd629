/*
 * Runs the stubs/Host start command as its own dotnet process inside a fresh temporary game folder
 * and collects everything it prints. Game writes settings and list files before a run, then
 * RunWith feeds it command lines, polling with "show" where a step waits for text, and returns the
 * merged standard output and error. JsonServer answers every request on a free loopback port with
 * one JSON body and counts the requests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SummitWatchCN.Tests
{
    /// <summary>A game folder of its own, and the start command (stubs/Host) run in it as a process.</summary>
    internal sealed class Game : IDisposable
    {
        /// <summary>
        /// A new folder named "swcn-" plus a random suffix, made when the Game is built and deleted
        /// by Dispose.
        /// </summary>
        public readonly string Dir = Directory.CreateTempSubdirectory("swcn-").FullName;
        public string ConfigDir => Path.Combine(Dir, "BepInEx", "config");
        public string ListPath => Path.Combine(ConfigDir, "summitwatch-blacklist.json");
        public string CfgPath => Path.Combine(ConfigDir, "summitwatch.cn.blacklist.cfg");
        public string CachePath => Path.Combine(ConfigDir, "summitwatch-netcache.json");

        /// <summary>Settings written before start, as "[Section]" and "Key = Value" lines.</summary>
        public Game Cfg(string text) { Write(CfgPath, text); return this; }
        /// <summary>Personal list entries, as JSON objects.</summary>
        public Game List(params string[] entries)
        {
            Write(ListPath, "{\"version\":1,\"entries\":[" + string.Join(",", entries) + "]}");
            return this;
        }

        /// <summary>How many times part stands in text.</summary>
        public static int Count(string text, string part) => text.Split(part).Length - 1;

        /// <summary>The output from the last place where "from" stands on, such as the last frame shown.</summary>
        public static string LastFrame(string output, string from) => output.Substring(output.LastIndexOf(from, StringComparison.Ordinal));

        /// <summary>
        /// id, name and note go in unescaped and must hold no quote or backslash; the added stamp
        /// is fixed.
        /// </summary>
        public static string Entry(string id, string name, string note = "") =>
            "{\"id\":\"" + id + "\",\"name\":\"" + name + "\",\"note\":\"" + note + "\",\"added\":\"2026-01-01 00:00:00\"}";

        public void Write(string path, string text)
        {
            // The temporary folder starts empty, so BepInEx/config must be created first.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text, new UTF8Encoding(false));
        }

        /// <summary>
        /// Runs the start command on the steps and returns all it printed. A step is a script of
        /// command lines, or an action run between them. "@until TEXT" runs "show" until TEXT has
        /// been printed since the last "@until" or action.
        /// </summary>
        public string Run(params object[] steps) => RunWith(null, steps);

        public string RunWith(string diag, params object[] steps)
        {
            var psi = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardInputEncoding = new UTF8Encoding(false),
                WorkingDirectory = Dir,
            };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            psi.ArgumentList.Add(Dir);
            if (diag != null) psi.Environment["SWCN_DIAG"] = diag;
            var output = new StringBuilder();
            // The reader threads append to output while this thread reads it, so both go through a
            // lock on it.
            string Printed() { lock (output) return output.ToString(); }
            using var p = new Process { StartInfo = psi };
            DataReceivedEventHandler append = (_, e) => { if (e.Data != null) lock (output) output.Append(e.Data).Append('\n'); };
            p.OutputDataReceived += append;
            p.ErrorDataReceived += append;
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            p.StandardInput.AutoFlush = true;
            // Length of the output after the last "@until" or action; "@until" searches only from
            // here, so text from earlier frames cannot satisfy it.
            int mark = 0;
            foreach (var step in steps)
            {
                if (step is Action act) { act(); mark = Printed().Length; continue; }
                foreach (var line in ((string)step).Replace("\r", "").Split('\n'))
                {
                    if (!line.StartsWith("@until ")) { p.StandardInput.WriteLine(line); continue; }
                    var until = DateTime.UtcNow.AddSeconds(90);
                    // For "@until 资料", Substring(7) drops "@until " and "资料" is looked for from
                    // mark on.
                    while (Printed().IndexOf(line.Substring(7), mark, StringComparison.Ordinal) < 0)
                    {
                        // After 90 seconds it gives up, with all output so far in the exception
                        // message.
                        if (DateTime.UtcNow > until) throw new TimeoutException("never printed: " + line.Substring(7) + "\n" + Printed());
                        // Each "show" runs one frame and prints what it drew, then the loop pauses
                        // 100 ms.
                        p.StandardInput.WriteLine("show");
                        Thread.Sleep(100);
                    }
                    mark = Printed().Length;
                }
            }
            // Closing standard input makes ReadLine in the Host return null, and Main then runs
            // "quit" itself.
            p.StandardInput.Close();
            if (!p.WaitForExit(120000)) { p.Kill(true); throw new TimeoutException("the start command did not end\n" + Printed()); }
            // The parameterless WaitForExit also waits for the redirected streams to end, so the
            // last lines are in output before it is returned.
            p.WaitForExit();
            return Printed();
        }

        public void Dispose() { try { Directory.Delete(Dir, true); } catch (IOException) { } }
    }

    /// <summary>Serves one JSON body on 127.0.0.1 and counts the requests.</summary>
    internal sealed class JsonServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public string Body;
        public int Requests;
        public readonly string Url;

        public JsonServer(string body)
        {
            Body = body;
            // Port 0 lets the system pick a free port, which is released again and then claimed by
            // the HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/blacklist.json";
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // Once Dispose stops the listener, GetContextAsync throws and Serve returns.
                try { ctx = await _listener.GetContextAsync(); } catch (Exception) { return; }
                Interlocked.Increment(ref Requests);
                // Body is read on each request, so a test may change it between requests.
                var bytes = Encoding.UTF8.GetBytes(Body);
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        public void Dispose() { _listener.Stop(); _listener.Close(); }
    }
}
