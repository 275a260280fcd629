/*
 * Runs the start command's Session inside the test process, so a test can change BlacklistConfig
 * values mid-run, patch SummitWatch with Harmony, and read GUIRecorder and private UI styles. Each
 * test makes a Game folder, feeds the Session script lines, and always ends with "quit" in a
 * finally block, which also undoes any patch.
 */
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Host;
using SummitWatch;
using SummitWatchCN.Blacklist;
using UnityEngine;
using Xunit;

namespace SummitWatchCN.Tests
{
    /// <summary>The start command's session run in the test process, for what a test sets or reads while it runs.</summary>
    public class InProcessTests
    {
        /// <summary>
        /// Draws one frame through the script's "show", then joins every recorded draw line for
        /// Contains checks.
        /// </summary>
        static string Show(Session s)
        {
            s.Run("show");
            return string.Join("\n", GUIRecorder.Drawn);
        }

        [Fact]
        public void LocalizationEnabled_OffInTheCfg_ShowsEnglish_AndEachChangeShowsInTheNextFrame()
        {
            using var game = new Game().Cfg("[General]\nLocalizationEnabled = false\n");
            var s = new Session(game.Dir, TextWriter.Null);
            try
            {
                s.Run("room Lobby");
                s.Run("key F6");
                Assert.Contains("box: Summit Watch\nlabel: Me\nlabel: You\nwindow: Summit Watch\nlabel: Players in room", Show(s));
                // Setting the config value needs no restart; the very next frame switches to
                // Chinese, and setting it back restores English.
                BlacklistConfig.LocalizationEnabled.Value = true;
                Assert.Contains("box: 峰会监视\nlabel: Me\nlabel: 你\nwindow: 峰会监视\nlabel: 大厅玩家", Show(s));
                BlacklistConfig.LocalizationEnabled.Value = false;
                Assert.Contains("box: Summit Watch\nlabel: Me\nlabel: You", Show(s));
            }
            finally { s.Run("quit"); }
        }

        /// <summary>A drawing helper that another plug-in shares with its own screens and SummitWatch's panel.</summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        static void SharedLabel(string text) => GUILayout.Label(text);
        /// <summary>
        /// Once patched after Watch.DrawPanel, this draws the shared helper's English text from
        /// inside SummitWatch's panel code.
        /// </summary>
        static void DrawPanelPostfix() => SharedLabel("Kick request sent to the host");

        [Fact]
        public void AHelperThatDrewForAnotherCallerFirst_IsTranslatedWhenSummitWatchCallsIt_AndOnlyThen()
        {
            using var game = new Game();
            var s = new Session(game.Dir, TextWriter.Null);
            var harmony = new Harmony("swcn.tests.shared-helper");
            try
            {
                // After this patch the helper has two callers: the test itself, and the postfix
                // running after DrawPanel.
                harmony.Patch(AccessTools.Method(typeof(Watch), "DrawPanel"), postfix: new HarmonyMethod(typeof(InProcessTests), nameof(DrawPanelPostfix)));
                // Drawn by the test before SummitWatch has drawn anything, the text stays English.
                SharedLabel("Kick request sent to the host");
                Assert.Equal("label: Kick request sent to the host", GUIRecorder.Drawn[^1]);
                s.Run("room Lobby");
                s.Run("key F6");
                Assert.Contains("button: 关闭\nlabel: 已向主机发送踢出请求", Show(s));
                // Drawn by the test again after SummitWatch used it, the text is still English, so
                // translation is decided per call by the caller, not by a remembered string.
                SharedLabel("Kick request sent to the host");
                Assert.Equal("label: Kick request sent to the host", GUIRecorder.Drawn[^1]);
            }
            finally { harmony.UnpatchAll(harmony.Id); s.Run("quit"); }
        }

        [Fact]
        public void CjkFont_IsSetOnTheSkin_TheWindowsStyles_AndSummitWatchsStyles_AndTheMiniOverlayIsFixed()
        {
            using var game = new Game();
            // A fresh skin is set before the session starts, so the test sees the font assigned to
            // a skin whose styles began without it.
            GUI.skin = new GUISkin();
            var s = new Session(game.Dir, TextWriter.Null);
            try
            {
                s.Run("room Lobby");
                s.Run("key F8");
                Show(s);
                // Every skin style, the window styles, and SummitWatch's Ui styles must hold this
                // very Font object, checked by reference.
                var cjk = FontHelper.Cjk;
                Assert.Equal("Microsoft YaHei", cjk.name);
                foreach (var style in new[] { GUI.skin.label, GUI.skin.button, GUI.skin.box, GUI.skin.window, GUI.skin.toggle,
                    GUI.skin.textField, GUI.skin.textArea, Ui.Window, Ui.Label, Ui.Header, Ui.Small, Ui.Button, Ui.Toggle, Ui.TextField, Ui.Toast })
                    Assert.Same(cjk, style.font);
                Assert.Same(cjk, GUI.skin.font);
                // Reflection covers every public static style in Styles, so a style added later is
                // checked as well.
                foreach (var f in typeof(Styles).GetFields(BindingFlags.Public | BindingFlags.Static))
                    Assert.Same(cjk, ((GUIStyle)f.GetValue(null)).font);

                // _mini is private, so its GUIStyle fields are read by reflection to check the
                // fixed font size of 13 and overflow clipping on both labels.
                var mini = typeof(Watch).GetField("_mini", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Watch.Instance);
                GUIStyle Mini(string name) => (GUIStyle)mini.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mini);
                Assert.Equal(13, Mini("_name").fontSize);
                Assert.Equal(TextClipping.Overflow, Mini("_name").clipping);
                Assert.Equal(TextClipping.Overflow, Mini("_value").clipping);
            }
            finally { s.Run("quit"); }
        }
    }
}
