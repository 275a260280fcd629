/*
 * Keeps the local blacklist in memory and saves it as JSON in the BepInEx config folder, using its
 * own small writer and a tolerant parser for the same shape. Load reads the file, or creates an
 * empty one, and any read or parse failure leaves an empty list. Add, RemoveAt and Remove change
 * the list under a shared lock and then write the whole file again through a temporary file.
 * IsListed and FindLocked match by exact id first and then by case-insensitive name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Logging;

namespace SummitWatchCN.Blacklist
{
    /// <summary>黑名单文件的序列化形态。</summary>
    [Serializable]
    public sealed class BlacklistFile
    {
        public int version = 1;
        public List<BlacklistEntry> entries = new List<BlacklistEntry>();
    }

    /// <summary>
    /// 黑名单持久化与匹配。文件为 JSON，默认路径 BepInEx/config/summitwatch-blacklist.json。
    /// Load 在磁盘缺失/损坏时安全降级为空列表。
    /// </summary>
    internal static class BlacklistStore
    {
        /// <summary>
        /// Guards _data.entries for the methods that change or search it.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>
        /// Load replaces this object wholesale rather than changing it in place.
        /// </summary>
        static BlacklistFile _data = new BlacklistFile();

        public static string FilePath { get; private set; } = "";
        /// <summary>当前名单（只读视图）。</summary>
        public static IReadOnlyList<BlacklistEntry> Entries { get { lock (Gate) return _data.entries; } }

        public static void Load()
        {
            try
            {
                // The path is set inside the try, so a failure here leaves it empty and Save
                // computes it again later.
                FilePath = Path.Combine(Paths.ConfigPath, "summitwatch-blacklist.json");
                if (File.Exists(FilePath))
                {
                    string json = File.ReadAllText(FilePath, new UTF8Encoding(false));
                    // A file with no entries array parses to an empty list without an error.
                    _data = ParseFile(json);
                }
                else
                {
                    _data = new BlacklistFile();
                    // Creates the file on first run so there is a file to edit.
                    Save();
                }
                Plugin.Log.LogInfo("黑名单加载完成：" + _data.entries.Count + " 条记录。");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("加载黑名单失败: " + e);
                // Any failure leaves an empty in-memory list; the file on disk is not overwritten
                // here.
                _data = new BlacklistFile();
            }
        }

        // ---------- JSON 序列化（轻量，无新依赖） ----------

        static string Escape(string s)
        {
            // Null and empty both produce an empty JSON string body.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Every field is written as a string, and version is always 1, which is exactly the shape
        /// ParseFile reads.
        /// </summary>
        static string BuildJson()
        {
            var sb = new StringBuilder(256 + _data.entries.Count * 128);
            sb.Append("{\n  \"version\": 1,\n  \"entries\": [");
            for (int i = 0; i < _data.entries.Count; i++)
            {
                var e = _data.entries[i];
                // The comma goes before every entry after the first, so no trailing comma is ever
                // written.
                sb.Append(i == 0 ? "\n    " : ",\n    ");
                sb.Append("{\"id\":\"").Append(Escape(e.id)).Append('"');
                sb.Append(",\"name\":\"").Append(Escape(e.name)).Append('"');
                sb.Append(",\"note\":\"").Append(Escape(e.note)).Append('"');
                sb.Append(",\"added\":\"").Append(Escape(e.added)).Append("\"}");
            }
            // An empty list produces "[  ]" on one line.
            if (_data.entries.Count > 0) sb.Append('\n');
            sb.Append("  ]\n}\n");
            return sb.ToString();
        }

        // -------- 轻量 JSON 解析器：只解析本模块自己产出的结构（version + entries 数组，每项为纯字符串对象） --------

        static void SkipWs(string s, ref int p) { while (p < s.Length && char.IsWhiteSpace(s[p])) p++; }

        /// <summary>
        /// Returns an empty string without moving p when p is not at a quote. Otherwise p ends just
        /// past the closing quote, or at the end of the input.
        /// </summary>
        static string ReadJsonString(string s, ref int p)
        {
            if (p >= s.Length || s[p] != '"') return "";
            p++; // 开引号
            var sb = new StringBuilder();
            while (p < s.Length)
            {
                char c = s[p++];
                if (c == '"') break;
                // A backslash at the very end of the input is kept as a literal character.
                if (c == '\\' && p < s.Length)
                {
                    char n = s[p++];
                    switch (n)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'n': sb.Append('\n'); break;
                        case 't': sb.Append('\t'); break;
                        case 'r': sb.Append('\r'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            // Fewer than four characters left: the escape is dropped and p is not
                            // advanced.
                            if (p + 3 >= s.Length) break;
                            if (int.TryParse(s.Substring(p, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
                                sb.Append((char)code);
                            // The four characters are skipped even when they are not valid hex, in
                            // which case nothing is appended.
                            p += 4;
                            break;
                        // Unknown escapes keep only the escaped character, so \x reads as x.
                        default: sb.Append(n); break;
                    }
                    continue;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Scans only the part between the first '[' after "entries" and the last ']' in the text.
        /// Each '{' starts an entry, and characters the parser does not expect are skipped one at a
        /// time rather than causing an error.
        /// </summary>
        static BlacklistFile ParseFile(string s)
        {
            var result = new BlacklistFile();
            if (string.IsNullOrEmpty(s)) return result;
            int k = s.IndexOf("\"entries\"", StringComparison.Ordinal);
            if (k < 0) return result;
            int lb = s.IndexOf('[', k);
            int rb = s.LastIndexOf(']');
            if (lb < 0 || rb < 0 || rb <= lb) return result;
            int p = lb + 1;
            while (p < rb)
            {
                SkipWs(s, ref p);
                if (p >= rb) break;
                // Anything outside an object, such as commas between entries, is skipped.
                if (s[p] != '{') { p++; continue; }
                p++; // 对象开始
                var e = new BlacklistEntry();
                while (p < rb)
                {
                    SkipWs(s, ref p);
                    if (p >= rb) break;
                    if (s[p] == '}') { p++; break; }
                    // Stray characters inside an object are skipped until a key string or the
                    // closing brace.
                    if (s[p] != '"') { p++; continue; }
                    string key = ReadJsonString(s, ref p);
                    SkipWs(s, ref p);
                    if (p < rb && s[p] == ':') p++;
                    SkipWs(s, ref p);
                    // A value that is not a string, such as a number, becomes an empty string, and
                    // the scan then skips its characters.
                    string val = (p < rb && s[p] == '"') ? ReadJsonString(s, ref p) : "";
                    // Unknown keys are read and then ignored.
                    switch (key)
                    {
                        case "id": e.id = val; break;
                        case "name": e.name = val; break;
                        case "note": e.note = val; break;
                        case "added": e.added = val; break;
                    }
                    SkipWs(s, ref p);
                    if (p < rb && s[p] == ',') p++;
                }
                // An object with no known keys still adds an entry with all fields empty.
                result.entries.Add(e);
            }
            return result;
        }

        /// <summary>
        /// Writes to a temporary file and then swaps it in, so a failed write leaves the previous
        /// file in place. Errors are logged, not thrown.
        /// </summary>
        public static void Save()
        {
            lock (Gate)
            {
                try
                {
                    // Covers Save being called before Load has set the path.
                    if (string.IsNullOrEmpty(FilePath))
                        FilePath = Path.Combine(Paths.ConfigPath, "summitwatch-blacklist.json");
                    string dir = Path.GetDirectoryName(FilePath);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    string json = BuildJson();
                    string tmp = FilePath + ".tmp";
                    File.WriteAllText(tmp, json, new UTF8Encoding(false));
                    if (File.Exists(FilePath))
                    {
                        // The null backup argument means no backup copy of the old file is kept.
                        File.Replace(tmp, FilePath, null);
                    }
                    else
                    {
                        File.Move(tmp, FilePath);
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("保存黑名单失败: " + e);
                }
            }
        }

        /// <summary>
        /// Reads the file again, replacing any unsaved in-memory state.
        /// </summary>
        public static void Reload() { Load(); }

        /// <summary>加入黑名单（先按 id 查找已有条目，其次按名称；找到则原地更新）。</summary>
        public static bool Add(string id, string name, string note, out BlacklistEntry entry)
        {
            // Id and name are trimmed before matching and storing; note is kept as given, apart
            // from null becoming empty.
            bool added;
            lock (Gate)
            {
                id = (id ?? "").Trim(); name = (name ?? "").Trim(); note = note ?? "";
                // Unlike IsListed, the name lookup here also matches entries that already have an
                // id.
                var found = FindLocked(id, name);
                if (found != null)
                {
                    // Empty inputs never clear an existing field; only non-empty values overwrite
                    // it.
                    if (!string.IsNullOrEmpty(id)) found.id = id;
                    if (!string.IsNullOrEmpty(name)) found.name = name;
                    if (!string.IsNullOrEmpty(note)) found.note = note;
                    entry = found;
                    added = false;
                }
                else
                {
                    entry = new BlacklistEntry(id, name, note);
                    _data.entries.Add(entry);
                    added = true;
                }
            }
            // Save takes Gate itself, so the file is written after this method's lock is released.
            Save();
            return added;
        }

        /// <summary>
        /// Index refers to the current order of Entries. An out-of-range index returns false and
        /// does not write the file.
        /// </summary>
        public static bool RemoveAt(int index)
        {
            lock (Gate)
            {
                if (index < 0 || index >= _data.entries.Count) return false;
                _data.entries.RemoveAt(index);
            }
            Save();
            return true;
        }

        public static void Remove(BlacklistEntry e)
        {
            // The file is written again even when e was not in the list.
            lock (Gate) { _data.entries.Remove(e); }
            Save();
        }

        static BlacklistEntry FindLocked(string id, string name)
        {
            // Callers must hold Gate. The id match is exact and case-sensitive, and the name match
            // ignores case.
            if (!string.IsNullOrEmpty(id))
                foreach (var e in _data.entries)
                    if (string.Equals(e.id, id, StringComparison.Ordinal)) return e;
            if (!string.IsNullOrEmpty(name))
                foreach (var e in _data.entries)
                    if (string.Equals(e.name, name, StringComparison.OrdinalIgnoreCase)) return e;
            return null;
        }

        /// <summary>判断一个玩家是否命中黑名单：先精确匹配 id，其次（可选）按名称匹配。</summary>
        public static bool IsListed(string userId, string playerName, out BlacklistEntry match)
        {
            // The inputs are trimmed first, so "  Bob " matches a stored "bob" when name matching
            // is on.
            lock (Gate)
            {
                userId = (userId ?? "").Trim(); playerName = (playerName ?? "").Trim();
                if (userId.Length > 0)
                    foreach (var e in _data.entries)
                        if (string.Equals(e.id, userId, StringComparison.Ordinal)) { match = e; return true; }
                // Name matching only considers entries with no id, so an entry that has an id is
                // never hit by a player who shares its name.
                if (BlacklistConfig.MatchByName.Value && playerName.Length > 0)
                {
                    foreach (var e in _data.entries)
                        if (string.IsNullOrEmpty(e.id) && string.Equals(e.name, playerName, StringComparison.OrdinalIgnoreCase)) { match = e; return true; }
                }
                match = null;
                return false;
            }
        }
    }
}
