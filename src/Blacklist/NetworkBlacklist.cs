/*
 * Keeps an in-memory ban list, pardon list and admin set, fed from a JSON document that is either
 * downloaded over HTTP or read from a cache file in the BepInEx config folder. PreloadCache fills
 * these from the cache at startup and marks the data offline. RefreshAsync then downloads on a
 * thread-pool worker, parses the result, rewrites the cache and clears the offline flag, or falls
 * back to the cache if the download fails. Parse builds fresh collections with a small
 * hand-written scanner and swaps them in under the Gate lock, which the lookup methods also take.
 * A pardon whose expiry is still ahead suppresses a ban for the same id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using BepInEx;
using UnityEngine;

namespace SummitWatchCN.Blacklist
{
    /// <summary>
    /// 可选的公共云端名单：从远程 URL 拉取封禁数据。
    /// 下载失败时回退到最近一次缓存。所有访问均有超时，不会拖垮游戏。
    /// </summary>
    internal static class NetworkBlacklist
    {
        /// <summary>
        /// Parse replaces the whole contents under Gate, and the lookups iterate it under the same
        /// lock.
        /// </summary>
        public static readonly List<NetEntry> Entries = new List<NetEntry>();
        public static readonly List<Pardon> Pardons = new List<Pardon>();
        /// <summary>
        /// Comparison ignores case, so ids that differ only in letter case count as one admin.
        /// </summary>
        public static readonly HashSet<string> Admins = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set to local time after every refresh attempt, whether the attempt succeeded or not.
        /// </summary>
        public static DateTime LastRefresh = DateTime.MinValue;
        /// <summary>
        /// Holds the message of the most recent download exception; a later successful download
        /// does not clear it.
        /// </summary>
        public static string LastError = "";
        /// <summary>
        /// Human-readable summary of the last refresh outcome, built in RefreshAsync.
        /// </summary>
        public static string LastResult = "";
        /// <summary>
        /// True once a cache load or any refresh attempt has finished. IsEnabled requires it, so
        /// bans and pardons are ignored before then.
        /// </summary>
        public static bool Ready;
        public static bool Offline; // 当前使用本地缓存
        private static readonly object Gate = new object();
        /// <summary>
        /// 1 while a refresh is in flight. It is swapped with Interlocked so that only one worker
        /// runs at a time.
        /// </summary>
        private static int _busy;

        private static string CachePath
        {
            // PreloadCache reads this file, and RefreshAsync both writes it and reads it back.
            get { return Path.Combine(Paths.ConfigPath, "summitwatch-netcache.json"); }
        }

        // ---- 启动预读缓存：MOD 加载瞬间本地生效，不必等网络 ----
        public static void PreloadCache()
        {
            // An empty file counts as no cache. A read or parse error is only logged and leaves
            // Ready and Offline unchanged.
            try
            {
                if (File.Exists(CachePath))
                {
                    string c = File.ReadAllText(CachePath, Encoding.UTF8);
                    if (!string.IsNullOrEmpty(c))
                    {
                        Parse(c);
                        Offline = true; // 缓存非最新，由 RefreshAsync 成功后再清掉
                        Ready = true;
                        Plugin.Log.LogInfo("已加载网络名单本地缓存: 封禁 " + Entries.Count + " 条。");
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("预读网络名单缓存失败: " + e.Message);
            }
        }

        // ---- 8 秒超时的 WebClient ----
        private sealed class TimeoutWebClient : WebClient
        {
            /// <summary>
            /// Applies TimeoutMs to every request this client creates, so a stalled synchronous
            /// DownloadString fails with an exception instead of blocking the worker indefinitely.
            /// </summary>
            protected override WebRequest GetWebRequest(Uri uri)
            {
                var req = base.GetWebRequest(uri);
                req.Timeout = TimeoutMs;
                return req;
            }
            public int TimeoutMs { get; set; } = 8000;
        }

        /// <summary>
        /// Returns at once and does the work on the thread pool. Does nothing when networking is
        /// disabled in config or a refresh is already running.
        /// </summary>
        public static void RefreshAsync()
        {
            if (!BlacklistConfig.EnableNetwork.Value) return;
            // 防止并发拉取
            if (Interlocked.Exchange(ref _busy, 1) == 1) return;
            // Read on the calling thread before queuing, so the worker uses the value as it was at
            // the moment of the call.
            string cfgUrl = BlacklistConfig.NetworkUrl.Value;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string text = null;
                string source = "";
                // 优先内置源，回退到配置里的源（留空则跳过）。
                string[] urls = new[] { "https://api.blacklist-mirror.example/blacklist", cfgUrl };
                // The configured URL is tried only when the built-in one throws or returns an
                // unusable body.
                foreach (var url in urls)
                {
                    if (string.IsNullOrWhiteSpace(url)) continue;
                    try
                    {
                        using (var wc = new TimeoutWebClient())
                        {
                            wc.Encoding = Encoding.UTF8;
                            string t = wc.DownloadString(url);
                            // A body is usable only if it is non-empty and contains the quoted
                            // token "id"; otherwise the loop moves on to the next URL. For
                            // example, {"entries":[]} fails this test.
                            if (!string.IsNullOrEmpty(t) && t.Contains("\"id\""))
                            { text = t; source = url; break; }
                        }
                    }
                    catch (Exception e)
                    {
                        // Overwritten for each failing URL, so after two failures it holds the
                        // second failure's message.
                        LastError = e.Message;
                        Plugin.Log.LogWarning("网络黑名单下载失败 [" + url + "]: " + e.Message);
                    }
                }
                // The finally resets _busy, so a later call can refresh again even if parsing
                // throws.
                try
                {
                    if (!string.IsNullOrEmpty(text))
                    {
                        Parse(text);
                        // A document that yields no bans and no pardons is still applied in
                        // memory, but it does not overwrite the cache file. An empty response
                        // therefore cannot replace the last cached data on disk.
                        if (Entries.Count > 0 || Pardons.Count > 0)
                        {
                            // Written without a byte-order mark.
                            try { File.WriteAllText(CachePath, text, new UTF8Encoding(false)); }
                            catch (Exception e) { Plugin.Log.LogWarning("写入网络名单缓存失败: " + e.Message); }
                        }
                        Offline = false;
                        LastResult = "网络黑名单同步成功：封禁 " + Entries.Count + " 条，赦免观察 " + Pardons.Count + " 条（来源 " + source + "）";
                        Plugin.Log.LogInfo("网络黑名单来源: " + source);
                    }
                    else
                    {
                        // Both sources failed or were unusable, so the cache is reparsed and the
                        // live lists are replaced with its contents.
                        string cache = null;
                        try { if (File.Exists(CachePath)) cache = File.ReadAllText(CachePath, Encoding.UTF8); }
                        catch (Exception e) { Plugin.Log.LogWarning("读取网络名单缓存失败: " + e.Message); }
                        if (!string.IsNullOrEmpty(cache))
                        {
                            Parse(cache);
                            Offline = true;
                            LastResult = "网络同步失败，已使用本地缓存（封禁 " + Entries.Count + " 条）";
                            Plugin.Log.LogWarning("网络不可用，已使用本地缓存的网络黑名单。");
                        }
                        else
                        {
                            // With no cache, the lists keep whatever they held before, such as
                            // data from PreloadCache.
                            LastResult = "网络同步失败且无本地缓存：" + (LastError ?? "未知错误");
                            Plugin.Log.LogWarning("网络不可用且无缓存，本次未更新网络黑名单。");
                        }
                    }
                    LastRefresh = DateTime.Now;
                    // Set even when nothing was loaded, so IsEnabled can become true while the
                    // lists are empty.
                    Ready = true;
                }
                finally
                {
                    Interlocked.Exchange(ref _busy, 0);
                }
            });
        }

        public static bool IsEnabled
        {
            get { return BlacklistConfig.EnableNetwork.Value && Ready; }
        }

        /// <summary>
        /// Returns false when the feature is disabled or not ready, when the id is null or empty,
        /// or while a pardon is active. Otherwise it returns true if any entry id matches after
        /// trimming both sides and ignoring case; for example, " ABC " matches an entry "abc".
        /// </summary>
        public static bool IsNetworkBanned(string steamId)
        {
            if (!IsEnabled || string.IsNullOrEmpty(steamId)) return false;
            lock (Gate)
            {
                if (IsPardonedLocked(steamId)) return false; // 赦免观察期内不惩罚
                foreach (var e in Entries)
                    if (string.Equals(e.id.Trim(), steamId.Trim(), StringComparison.OrdinalIgnoreCase))
                        return true;
            }
            return false;
        }

        /// <summary>
        /// Public form of the pardon check, with the same enable and empty-id guards as
        /// IsNetworkBanned.
        /// </summary>
        public static bool IsPardoned(string steamId)
        {
            if (!IsEnabled || string.IsNullOrEmpty(steamId)) return false;
            lock (Gate) { return IsPardonedLocked(steamId); }
        }

        /// <summary>
        /// The caller must hold Gate. Any matching pardon whose until text parses and lies after
        /// the current local time returns true. An unparseable or past date does not pardon, and
        /// strikes is not consulted here.
        /// </summary>
        private static bool IsPardonedLocked(string steamId)
        {
            foreach (var p in Pardons)
            {
                if (!string.Equals(p.id.Trim(), steamId.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                DateTime until;
                if (DateTime.TryParse(p.until, out until) && DateTime.Now < until)
                    return true; // 观察期内
            }
            return false;
        }

        /// <summary>
        /// Unlike the ban checks, this ignores the enable flag and Ready. It trims only the queried
        /// id, not the stored admin strings.
        /// </summary>
        public static bool IsLocalAdmin(string steamId)
        {
            if (string.IsNullOrEmpty(steamId)) return false;
            lock (Gate) { return Admins.Contains(steamId.Trim()); }
        }

        // ---- 极简 JSON 解析（字段均为扁平值）----
        private static void Parse(string text)
        {
            // Results go into new collections first, so readers under Gate never see a half-filled
            // list. A missing array key yields an empty collection, which clears the matching live
            // data.
            var ents = new List<NetEntry>();
            var pards = new List<Pardon>();
            var adms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Admins are read as plain strings. Entries and pardons are read as objects whose
            // fields are looked up by key, and absent fields become empty strings or 0.
            ParseArrayValues(text, "admins", s => adms.Add(s));
            ParseArrayObjects(text, "entries", obj => ents.Add(new NetEntry
            {
                id = ReadStr(obj, "id"), name = ReadStr(obj, "name"), reason = ReadStr(obj, "reason"),
                added = ReadStr(obj, "added")
            }));
            ParseArrayObjects(text, "pardons", obj => pards.Add(new Pardon
            {
                id = ReadStr(obj, "id"), until = ReadStr(obj, "until"), strikes = ReadInt(obj, "strikes")
            }));

            lock (Gate)
            {
                Entries.Clear(); Entries.AddRange(ents);
                Pardons.Clear(); Pardons.AddRange(pards);
                Admins.Clear();
                foreach (var a in adms) Admins.Add(a);
            }

            Plugin.Log.LogInfo(string.Format(
                "网络黑名单已同步：封禁 {0} 条，赦免观察 {1} 条，管理员 {2} 人。",
                ents.Count, pards.Count, adms.Count));
        }

        private static string ExtractArray(string text, string key)
        {
            // Finds the first occurrence of the quoted key anywhere in the text, then the first
            // '[' after it. Returns the text strictly between that bracket and its partner, or
            // null if either is missing or unbalanced; for example, {"admins": ["a","b"]} gives
            // "a","b".
            int k = text.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (k < 0) return null;
            int cb = text.IndexOf('[', k);
            if (cb < 0) return null;
            // Counts bracket depth to find the matching ']'. Brackets inside string values are
            // passed over.
            int depth = 0, i = cb, close = -1;
            bool inStr = false;
            for (; i < text.Length; i++)
            {
                // Inside a string, a backslash skips the next character, so an escaped quote does
                // not end the string.
                if (inStr) { if (text[i] == '\\') i++; else if (text[i] == '"') inStr = false; }
                else if (text[i] == '"') inStr = true;
                else if (text[i] == '[') depth++;
                else if (text[i] == ']') { depth--; if (depth == 0) { close = i; break; } }
            }
            if (close < 0) return null;
            return text.Substring(cb + 1, close - cb - 1);
        }

        private static void ParseArrayValues(string text, string key, Action<string> onValue)
        {
            string arr = ExtractArray(text, key);
            if (arr == null) return;
            // Each pair of consecutive quote characters yields one value. Unquoted items such as
            // numbers are skipped, and escape sequences are not interpreted; for example, "a", 5,
            // "b" yields a and b.
            int pos = 0;
            while (true)
            {
                int q1 = arr.IndexOf('"', pos); if (q1 < 0) break;
                int q2 = arr.IndexOf('"', q1 + 1); if (q2 < 0) break;
                onValue(arr.Substring(q1 + 1, q2 - q1 - 1));
                pos = q2 + 1;
            }
        }

        private static void ParseArrayObjects(string text, string key, Action<string> onObject)
        {
            string arr = ExtractArray(text, key);
            if (arr == null) return;
            int pos = 0;
            while (true)
            {
                // Each top-level '{' ... '}' becomes one object body without its braces; braces
                // inside string values are passed over. Parsing stops at the first unmatched '{'.
                int ob = arr.IndexOf('{', pos); if (ob < 0) break;
                int depth = 0, j = ob, cb = -1;
                bool inStr = false;
                for (; j < arr.Length; j++)
                {
                    if (inStr) { if (arr[j] == '\\') j++; else if (arr[j] == '"') inStr = false; }
                    else if (arr[j] == '"') inStr = true;
                    else if (arr[j] == '{') depth++;
                    else if (arr[j] == '}') { depth--; if (depth == 0) { cb = j; break; } }
                }
                if (cb < 0) break;
                onObject(arr.Substring(ob + 1, cb - ob - 1));
                pos = cb + 1;
            }
        }

        /// <summary>
        /// Returns the decoded string value of the key, or "" when the key is absent or its value
        /// is not a quoted string, such as a number or null. Only spaces and tabs are skipped after
        /// the colon. The escapes \" \\ and \n are decoded, and any other escaped character is kept
        /// as itself, so \t becomes t. An unterminated string returns what was read so far.
        /// </summary>
        private static string ReadStr(string obj, string key)
        {
            int k = obj.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (k < 0) return "";
            // If there is no colon, IndexOf gives -1, so pos becomes 0 and reading starts at the
            // object's first character.
            int pos = obj.IndexOf(':', k) + 1;
            while (pos < obj.Length && (obj[pos] == ' ' || obj[pos] == '\t')) pos++;
            if (pos >= obj.Length || obj[pos] != '"') return "";
            pos++;
            var sb = new StringBuilder();
            while (pos < obj.Length)
            {
                char c = obj[pos];
                if (c == '\\' && pos + 1 < obj.Length)
                {
                    char n = obj[pos + 1];
                    switch (n)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case 'n': sb.Append('\n'); break;
                        default: sb.Append(n); break;
                    }
                    pos += 2;
                    continue;
                }
                if (c == '"') break;
                sb.Append(c);
                pos++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads the run of minus signs and digits after the colon. Returns 0 when the key is
        /// missing, the run is empty, or int.TryParse rejects it, including on overflow. For
        /// example, "strikes": 3 gives 3, but "strikes": "3" gives 0 because the quote ends the run
        /// at once.
        /// </summary>
        private static int ReadInt(string obj, string key)
        {
            int k = obj.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (k < 0) return 0;
            int pos = obj.IndexOf(':', k) + 1;
            while (pos < obj.Length && (obj[pos] == ' ' || obj[pos] == '\t')) pos++;
            int end = pos;
            while (end < obj.Length && (obj[end] == '-' || char.IsDigit(obj[end]))) end++;
            int val;
            return int.TryParse(obj.Substring(pos, end - pos), out val) ? val : 0;
        }
    }
}
