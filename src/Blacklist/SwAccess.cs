/*
 * Reaches into the SummitWatch mod through reflection, resolving its Watch, PlayerRecord,
 * ProfileWindow, EvidenceLog and Styles types by name and caching their member handles. Init does
 * the lookup once, and each public accessor calls it and then checks its own handle, so a missing
 * member turns that feature into a no-op. Player data is copied out of the Watch Records
 * dictionary into LobbyPlayer snapshots. Kick, profile and evidence actions are forwarded by
 * invoking the cached methods. Most reflective failures are swallowed silently; only
 * initialisation, record reads and kicks log a warning.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SummitWatchCN.Blacklist
{
    /// <summary>
    /// 反射访问 SummitWatch 的游戏内数据，以及其 UI 工具 Styles 的字体。
    /// 用到的成员：Watch: Records / Profile / HostHasMod /
    /// MyRole / PanelOpen(关闭优先用 Mode setter) / Kick / RequestKick / Instance。
    /// PlayerRecord: Actor / Name / UserId。ProfileWindow: Open(int)/Close()。
    /// </summary>
    public sealed class LobbyPlayer
    {
        /// <summary>
        /// Starts as the Records dictionary key and is overwritten by the record's Actor field when
        /// that field was resolved.
        /// </summary>
        public int Actor;
        public string Name;
        public string UserId;
        public bool IsHost;
        public bool IsLocal;
        /// <summary>
        /// The raw PlayerRecord object. It is set together with HasRecord only when FillRecord
        /// finishes without an exception.
        /// </summary>
        public object Record;
        public bool HasRecord;
    }

    internal static class SwAccess
    {
        private static Type _watchType;
        private static PropertyInfo _instanceProp;
        private static FieldInfo _recordsField;
        private static FieldInfo _profileField;
        private static PropertyInfo _hostHasModProp;
        private static PropertyInfo _myRoleProp;
        private static PropertyInfo _panelOpenProp;
        private static PropertyInfo _modeProp;
        private static MethodInfo _kickMethod;
        private static MethodInfo _requestKickMethod;
        private static MethodInfo _profileOpen, _profileClose;
        private static MethodInfo _evidenceLine;
        private static Type _recordType;
        private static FieldInfo _recordActor, _recordName, _recordUserId;
        private static bool _initialized;

        /// <summary>
        /// Only the first call performs lookups. Later calls report only whether the Watch type was
        /// found, so individual handles may still be null and each caller checks the one it needs.
        /// AccessTools returns null for members it cannot find.
        /// </summary>
        public static bool Init()
        {
            if (_initialized) { return _watchType != null; }
            _initialized = true;
            try
            {
                _watchType = AccessTools.TypeByName("SummitWatch.Watch");
                if (_watchType == null) { return false; }
                _instanceProp = AccessTools.Property(_watchType, "Instance");
                _recordsField = AccessTools.Field(_watchType, "Records");
                _profileField = AccessTools.Field(_watchType, "Profile");
                _hostHasModProp = AccessTools.Property(_watchType, "HostHasMod");
                _myRoleProp = AccessTools.Property(_watchType, "MyRole");
                _panelOpenProp = AccessTools.Property(_watchType, "PanelOpen");
                _modeProp = AccessTools.Property(_watchType, "Mode");
                _kickMethod = AccessTools.Method(_watchType, "Kick");
                _requestKickMethod = AccessTools.Method(_watchType, "RequestKick");
                _recordType = AccessTools.TypeByName("SummitWatch.PlayerRecord");
                // When PlayerRecord is missing, its field handles stay null and FillRecord does
                // nothing.
                if (_recordType != null)
                {
                    _recordActor = AccessTools.Field(_recordType, "Actor");
                    _recordName = AccessTools.Field(_recordType, "Name");
                    _recordUserId = AccessTools.Field(_recordType, "UserId");
                }
                var pw = AccessTools.TypeByName("SummitWatch.ProfileWindow");
                if (pw != null)
                {
                    _profileOpen = AccessTools.Method(pw, "Open");   // (int actor)
                    _profileClose = AccessTools.Method(pw, "Close");
                }
                var ev = AccessTools.TypeByName("SummitWatch.EvidenceLog");
                if (ev != null) _evidenceLine = AccessTools.Method(ev, "Line"); // (string text)
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("初始化 SummitWatch 反射访问失败: " + e);
                return false;
            }
        }

        /// <summary>
        /// Read as a static property. Returns null when Init fails, the property is missing, or the
        /// getter throws.
        /// </summary>
        public static object Instance
        {
            get
            {
                if (!Init() || _instanceProp == null) { return null; }
                try { return _instanceProp.GetValue(null, null); } catch { return null; }
            }
        }

        /// <summary>
        /// A static property on Watch. Any lookup or cast failure reads as closed.
        /// </summary>
        public static bool PanelOpen
        {
            get
            {
                if (!Init() || _panelOpenProp == null) { return false; }
                try { return (bool)_panelOpenProp.GetValue(null, null); } catch { return false; }
            }
        }

        /// <summary>
        /// Prefers the static Mode setter, mapping open to the enum name Full and closed to Off,
        /// and accepts non-public setters. PanelOpen is set directly only when Mode or its setter
        /// is absent. If Enum.Parse throws because the name is not in the enum, the catch ends the
        /// call without trying PanelOpen.
        /// </summary>
        public static void SetPanelOpen(bool open)
        {
            if (!Init()) { return; }
            try
            {
                if (_modeProp != null)
                {
                    var set = _modeProp.GetSetMethod(true);
                    if (set != null)
                    {
                        var mode = Enum.Parse(_modeProp.PropertyType, open ? "Full" : "Off");
                        set.Invoke(null, new object[] { mode });
                        return;
                    }
                }
                if (_panelOpenProp != null)
                {
                    var set = _panelOpenProp.GetSetMethod(true);
                    if (set != null) { set.Invoke(null, new object[] { open }); }
                }
            }
            catch { }
        }

        /// <summary>
        /// An instance property, so this returns false until Watch has an instance.
        /// </summary>
        public static bool HostHasMod
        {
            get
            {
                var inst = Instance;
                if (inst == null || _hostHasModProp == null) { return false; }
                try { return (bool)_hostHasModProp.GetValue(inst, null); } catch { return false; }
            }
        }

        /// <summary>
        /// An instance property, so this returns null until Watch has an instance; the role object
        /// is passed through as is.
        /// </summary>
        public static object MyRole
        {
            get
            {
                var inst = Instance;
                if (inst == null || _myRoleProp == null) { return null; }
                try { return _myRoleProp.GetValue(inst, null); } catch { return null; }
            }
        }

        // ---- 字体（复用 SummitWatch.Styles 的字体） ----
        public static void ApplySummitWatchFonts(Font font)
        {
            // Puts the given font into every static GUIStyle field of SummitWatch.Styles, skipping
            // styles that already use it. The field list is collected once. If the Styles type is
            // not found, the lookup is retried on each call. The mini overlay fix runs on every
            // call.
            if (font == null || !Init()) return;
            try
            {
                if (_stylesType == null)
                {
                    _stylesType = AccessTools.TypeByName("SummitWatch.Styles");
                    if (_stylesType != null)
                    {
                        var list = new List<FieldInfo>();
                        foreach (var f in _stylesType.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                            if (f.FieldType == typeof(GUIStyle)) list.Add(f);
                        _stylesFields = list.ToArray();
                    }
                }
                if (_stylesFields != null)
                {
                    foreach (var f in _stylesFields)
                    {
                        var st = f.GetValue(null) as GUIStyle;
                        if (st != null && st.font != font) st.font = font;
                    }
                }
                FixMiniOverlayStyles(); // 迷你弹窗样式修正
            }
            catch { }
        }

        // 迷你弹窗文本样式：clipping 置 Overflow，_name 字号上限 13。
        // 反射取私有 _name/_value 字段（SummitWatch.Watch.Instance._mini）。
        private static void FixMiniOverlayStyles()
        {
            // Resolves its handles on every call instead of using the cached ones, and returns
            // quietly when Watch has no instance or _mini is null.
            try
            {
                var watchType = AccessTools.TypeByName("SummitWatch.Watch");
                var getInst = watchType != null ? AccessTools.PropertyGetter(watchType, "Instance") : null;
                var inst = getInst != null ? getInst.Invoke(null, null) : null;
                var miniField = (watchType != null) ? AccessTools.Field(watchType, "_mini") : null;
                var mini = (inst != null && miniField != null) ? miniField.GetValue(inst) : null;
                if (mini == null) return;
                foreach (var fname in new[] { "_name", "_value" })
                {
                    var f = AccessTools.Field(mini.GetType(), fname);
                    var style = f != null ? f.GetValue(mini) as GUIStyle : null;
                    if (style == null) continue;
                    style.clipping = TextClipping.Overflow;
                    if (fname == "_name" && style.fontSize > 13) style.fontSize = 13;
                }
            }
            catch { }
        }

        /// <summary>
        /// Calls the static EvidenceLog.Line with a null target; failures are ignored.
        /// </summary>
        public static void EvidenceLine(string text)
        {
            if (!Init() || _evidenceLine == null) { return; }
            try { _evidenceLine.Invoke(null, new object[] { text }); } catch { }
        }

        /// <summary>
        /// Null or empty becomes Unknown. Any other string, including whitespace, is returned
        /// unchanged.
        /// </summary>
        public static string SanitizeName(string name)
        {
            return string.IsNullOrEmpty(name) ? "Unknown" : name;
        }

        /// <summary>
        /// Copies Records into a new dictionary on every call, keeping only entries with a boxed
        /// int key and a non-null value. If reading fails partway, the entries copied so far are
        /// returned.
        /// </summary>
        private static Dictionary<int, object> RecordMap()
        {
            var inst = Instance;
            var map = new Dictionary<int, object>();
            if (inst == null || _recordsField == null) return map;
            try
            {
                var dict = _recordsField.GetValue(inst) as IDictionary;
                if (dict != null)
                {
                    foreach (DictionaryEntry e in dict)
                    {
                        var key = e.Key as int?;
                        if (key.HasValue && e.Value != null) map[key.Value] = e.Value;
                    }
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("读取 SummitWatch.Records 失败: " + ex); }
            return map;
        }

        /// <summary>
        /// Name and UserId overwrite the player's values only when non-empty, so the empty defaults
        /// from SnapshotRecords survive. A read or cast failure partway leaves the earlier fields
        /// set and HasRecord false.
        /// </summary>
        private static void FillRecord(object record, LobbyPlayer p)
        {
            if (record == null || _recordType == null) return;
            try
            {
                if (_recordActor != null) p.Actor = (int)_recordActor.GetValue(record);
                if (_recordName != null)
                {
                    var n = _recordName.GetValue(record) as string;
                    if (!string.IsNullOrEmpty(n)) p.Name = n;
                }
                if (_recordUserId != null)
                {
                    var u = _recordUserId.GetValue(record) as string;
                    if (!string.IsNullOrEmpty(u)) p.UserId = u;
                }
                p.Record = record;
                p.HasRecord = true;
            }
            catch { }
        }

        /// <summary>
        /// Produces one LobbyPlayer per record in Watch.Records. IsHost and IsLocal are not set
        /// here.
        /// </summary>
        public static List<LobbyPlayer> SnapshotRecords()
        {
            var list = new List<LobbyPlayer>();
            if (!Init()) return list;
            foreach (var kv in RecordMap())
            {
                var p = new LobbyPlayer { Actor = kv.Key, Name = "", UserId = "" };
                FillRecord(kv.Value, p);
                list.Add(p);
            }
            return list;
        }

        /// <summary>
        /// Builds the whole record map for a single lookup. Returns null when Init fails or the
        /// actor has no record.
        /// </summary>
        public static object RecordOf(int actor)
        {
            if (!Init()) return null;
            object rec;
            return RecordMap().TryGetValue(actor, out rec) ? rec : null;
        }

        /// <summary>
        /// Open is called on the Profile object held by Watch, with the actor number as its
        /// argument. A null Profile makes Invoke throw, and that exception is swallowed.
        /// </summary>
        public static void OpenProfile(int actor)
        {
            var inst = Instance;
            if (inst == null || _profileField == null || _profileOpen == null) return;
            try
            {
                var profile = _profileField.GetValue(inst);
                _profileOpen.Invoke(profile, new object[] { actor });
            }
            catch { }
        }

        /// <summary>
        /// Looks up the actor's record and passes the record object itself to Watch.Kick. Nothing
        /// happens when Watch, the record or the method is missing.
        /// </summary>
        public static void InvokeKick(int actor)
        {
            var inst = Instance;
            var rec = RecordOf(actor);
            if (inst == null || rec == null || _kickMethod == null) return;
            try { _kickMethod.Invoke(inst, new object[] { rec }); }
            catch (Exception e) { Plugin.Log.LogWarning("调用 SummitWatch.Kick 失败: " + e); }
        }

        /// <summary>
        /// Follows the same path as InvokeKick but calls RequestKick.
        /// </summary>
        public static void InvokeRequestKick(int actor)
        {
            var inst = Instance;
            var rec = RecordOf(actor);
            if (inst == null || rec == null || _requestKickMethod == null) return;
            try { _requestKickMethod.Invoke(inst, new object[] { rec }); }
            catch (Exception e) { Plugin.Log.LogWarning("调用 SummitWatch.RequestKick 失败: " + e); }
        }

        /// <summary>
        /// Cache for ApplySummitWatchFonts: the Styles type and its static GUIStyle fields.
        /// </summary>
        private static Type _stylesType;
        private static FieldInfo[] _stylesFields;
    }
}
