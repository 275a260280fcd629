using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using SummitWatchCN.Blacklist;
using UnityEngine;

namespace SummitWatchCN.I18n
{
    /// <summary>
    /// 汉化 Summit Watch 自绘 IMGUI 界面：给 GUI/GUILayout 的文本方法加前缀补丁，
    /// 仅当调用方栈帧属于 SummitWatch 程序集时，才替换传入的 string 参数。
    /// </summary>
    internal static class GuiTranslatePatches
    {
        // 缓存：调用方方法 → 是否来自 SummitWatch 程序集。
        private static readonly ConcurrentDictionary<MethodBase, byte> CallerCache = new ConcurrentDictionary<MethodBase, byte>();

        private static Assembly _swAssembly;

        public static void Apply(Harmony harmony)
        {
            try
            {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Matched by simple assembly name; the first match wins and later copies are
                    // ignored.
                    if (asm.GetName().Name == "SummitWatch")
                    {
                        _swAssembly = asm;
                        break;
                    }
                }

                // Without the SummitWatch assembly, FromSummitWatch could never return true, so no
                // GUI method is patched at all.
                if (_swAssembly == null)
                {
                    Plugin.Log.LogWarning("未找到 SummitWatch 程序集，汉化补丁未安装。");
                    return;
                }

                var gui = typeof(GUI);
                var glayout = typeof(GUILayout);
                var style = typeof(GUIStyle);
                var opt = typeof(GUILayoutOption[]);
                var rect = typeof(Rect);
                var str = typeof(string);
                var i32 = typeof(int);
                var winfunc = typeof(GUI.WindowFunction);

                // ---- GUILayout: Label/Button/Window ----
                Patch(harmony, glayout, "Label", new[] { str, style, opt });
                // Each overload is patched separately because the prefix only rewrites the string
                // parameter named text.
                Patch(harmony, glayout, "Label", new[] { str, opt });
                Patch(harmony, glayout, "Button", new[] { str, style, opt });
                Patch(harmony, glayout, "Button", new[] { str, opt });
                Patch(harmony, glayout, "Window", new[] { i32, rect, winfunc, str, style, opt });

                // ---- GUI: Box/Label ----
                Patch(harmony, gui, "Box", new[] { rect, str, style });
                Patch(harmony, gui, "Label", new[] { rect, str, style });
                Patch(harmony, gui, "Label", new[] { rect, str });

                Plugin.Log.LogInfo("Summit Watch 界面汉化补丁已安装（面板/资料/迷你悬浮窗/提示/弹窗）。");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("汉化补丁应用失败: " + ex);
            }
        }

        private static void Patch(Harmony harmony, Type type, string name, Type[] args)
        {
            // A missing overload only logs a warning; the rest are still patched.
            var m = AccessTools.Method(type, name, args, null);
            if (m == null)
            {
                Plugin.Log.LogWarning("找不到待汉化的 IMGUI 方法: " + type.Name + "." + name);
                return;
            }
            harmony.Patch(m, prefix: new HarmonyMethod(typeof(GuiTranslatePatches), nameof(Prefix)));
            if (Diag) Plugin.Log.LogInfo("[DIAG] 已补丁目标: " + m.DeclaringType.FullName + "." + m.Name + " token=0x" + m.MetadataToken.ToString("X"));
        }

        // Diag 模式（BepInEx\config\SWCN_DIAG 存在 或 环境变量 SWCN_DIAG=1）：
        // 记录前 80 次文本调用 + 前 40 次汉化命中。
        private static int _diagCalls;
        private static int _diagHits;
        public static bool Diag = InitDiag();
        private static bool InitDiag()
        {
            try
            {
                // Only the exact value "1" enables diagnostics; the config file's existence is the
                // other switch.
                if (Environment.GetEnvironmentVariable("SWCN_DIAG") == "1") return true;
                return System.IO.File.Exists(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BepInEx", "config", "SWCN_DIAG"));
            }
            catch { return false; }
        }

        // 仅当调用栈里存在 SummitWatch 程序集的栈帧时才汉化。
        private static bool FromSummitWatch()
        {
            var sw = _swAssembly;
            if (sw == null) return false;
            // Skips this method's own frame; the loop also starts at 1, so the prefix frame is
            // skipped too.
            var st = new StackTrace(1, false);       // 跳过本方法帧，从调用方帧开始
            MethodBase relevant = null;
            bool firstSW = false;
            // Frame dumps are logged only while fewer than five text calls have been counted, to
            // limit log volume.
            bool diag = Diag && _diagCalls < 5;
            if (diag) Plugin.Log.LogInfo("[DIAG] ---- 调用栈帧 (skip=1) ----");
            // Scans at most 20 frames, so a SummitWatch caller deeper than that is treated as not
            // from SummitWatch.
            for (int i = 1; i < Math.Min(st.FrameCount, 20); i++)   // 受深度上限约束，廉价
            {
                var m = st.GetFrame(i).GetMethod();
                var dt = (m != null) ? m.DeclaringType : null;
                var asm = (dt != null) ? dt.Assembly : null;
                if (diag) Plugin.Log.LogInfo("[DIAG]   frame" + i + " [" + ((asm != null) ? asm.GetName().Name : "<null>") + "] " + ((dt != null) ? dt.FullName : "<null type>") + "::" + ((m != null) ? m.Name : "<null method>"));
                // Unity GUI, this plugin and Harmony frames are wrappers around the real caller,
                // so they are passed over; a patched method's replacement has no declaring type.
                if (asm == typeof(GUI).Assembly || asm == typeof(GUILayout).Assembly || asm == Assembly.GetExecutingAssembly() || asm == null || asm.GetName().Name == "0Harmony") continue;
                if (relevant == null) relevant = m;           // 记录最近的非 GUI 帧用于缓存
                if (asm == sw) { firstSW = true; break; }   // 有 SW 帧，直接判定
            }
            if (relevant == null) return false;
            byte cached;
            // The cache is keyed on the nearest non-wrapper frame. Its verdict is reused only for a
            // SummitWatch method: a shared helper's verdict depends on who called it.
            if (relevant.DeclaringType.Assembly == sw && CallerCache.TryGetValue(relevant, out cached)) return cached == 1;
            CallerCache[relevant] = (byte)(firstSW ? 1 : 0);
            return firstSW;
        }

        // 运行时读开关，面板里关掉/重开后立即生效。
        // 开启时：仅替换来自 SummitWatch 程序集的调用。
        private static void Prefix(ref string text)
        {
            // Null or empty text is left untouched before the stack walk, which is the costly
            // part.
            if (text == null || text.Length == 0) return;
            // The setting is read on every call, so toggling it takes effect on the next frame
            // without re-patching.
            if (!BlacklistConfig.LocalizationEnabled.Value) return;
            bool fromSW = FromSummitWatch();
            // _diagCalls is read again after the increment, so under concurrency the logged number
            // can differ from the one that passed the check.
            if (Diag && System.Threading.Interlocked.Increment(ref _diagCalls) <= 80)
                Plugin.Log.LogInfo("[DIAG] IMGUI 文本调用 #" + _diagCalls + " fromSW=" + fromSW + " text=" + TextSnippet(text));
            if (!fromSW) return;
            var t = L10n.T(text);
            if (Diag && t != text && System.Threading.Interlocked.Increment(ref _diagHits) <= 40)
                Plugin.Log.LogInfo("[DIAG] 汉化命中: " + TextSnippet(text) + " => " + TextSnippet(t));
            text = t;
        }

        private static string TextSnippet(string s)
        {
            if (s == null) return "<null>";
            s = s.Replace('\n', ' ').Replace('\r', ' ');
            // Example: a 100-character string is logged as its first 40 characters, with line
            // breaks turned into spaces.
            return (s.Length > 40) ? s.Substring(0, 40) : s;
        }
    }
}
