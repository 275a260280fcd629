/*
 * Checks that SummitWatch's own screens are drawn in Chinese and that the blacklist plug-in's text
 * is left alone, whichever draws first. It also checks that the diagnostics mode logs within its
 * limits. After cuts a log into the frame sections each assertion targets, and LastFrame picks the
 * final frame.
 */
using System;
using Xunit;

namespace SummitWatchCN.Tests
{
    public class TranslationTests
    {
        const string PanelTitle = "window: 峰会监视 · 黑名单管理";

        /// <summary>The text from the first "from" on, up to the next "to" (or the end).</summary>
        static string After(string text, string from, string to = null)
        {
            int i = text.IndexOf(from, StringComparison.Ordinal);
            // A missing start marker fails the test here with its text, not later as a confusing
            // Substring error.
            Assert.True(i >= 0, "missing: " + from);
            // The search for "to" starts after "from", so a "to" that also occurs inside "from"
            // cannot end the section early; if none is found, the rest of the text is returned.
            int j = to == null ? -1 : text.IndexOf(to, i + from.Length, StringComparison.Ordinal);
            return j < 0 ? text.Substring(i) : text.Substring(i, j - i);
        }

        [Fact]
        public void SummitWatchScreens_ShowInChinese_FromTheFirstFrame_AndAfterManyFrames()
        {
            using var game = new Game();
            var output = game.Run("room Lobby\njoin 2 Bob 76561198000000002\nshow\nkey F8\nclick 资料\nclick 请求踢出\nshow\nwait 10\nshow\nquit");

            Assert.StartsWith("box: 峰会监视\nlabel: Me\nlabel: 你\nlabel: Bob\nlabel: 玩家\n", After(output, "box: "));
            // Cutting at the kick request makes later checks see only frames drawn after it.
            output = output.Substring(output.IndexOf("[SummitWatch] asked", StringComparison.Ordinal));

            var first = After(output, "box: 峰会监视", PanelTitle);
            Assert.Contains("box: 已向主机发送踢出请求", first);
            // Both the first frame after the request and the last one after "wait 10" must be
            // fully translated, so translation does not fade over frames.
            foreach (var sw in new[] { first, After(Game.LastFrame(output, "box: 峰会监视"), "box: 峰会监视", PanelTitle) })
            {
                foreach (var line in new[] { "label: Bob\nlabel: 玩家", "label: 你", "window: 峰会监视\nlabel: 大厅玩家", "button: 资料", "button: 请求踢出",
                    "label: 主机未安装峰会监视", "button: 关闭", "label: 提示：按 F6 显示或隐藏面板", "window: 玩家资料", "label: 名称：Bob",
                    "label: Steam ID：76561198000000002", "label: 编号：2", "label: 身份：玩家" })
                    Assert.Contains(line, sw);
                Assert.DoesNotContain("Summit Watch", sw);
            }
        }

        [Fact]
        public void OnlySummitWatchsCalls_AreTranslated_WhicheverAssemblyDrawsFirst()
        {
            using var game = new Game();
            // A player named like a SummitWatch text: the plug-in's window draws the name through the same overload.
            var swFirst = game.Run("room Lobby\njoin 2 Host 76561198000000002\nkey F6\nshow\nkey F8\nshow\nquit");
            // The same script with the two windows opened in reverse order.
            var pluginFirst = game.Run("room Lobby\njoin 2 Host 76561198000000002\nkey F8\nshow\nkey F6\nshow\nquit");

            foreach (var output in new[] { swFirst, pluginFirst })
            {
                var last = Game.LastFrame(output, "box: 峰会监视");
                // In SummitWatch's window the player "Host" is shown as 主机, while the plug-in's
                // panel keeps the raw name "Host".
                Assert.Contains("label: 主机\nlabel: 玩家\nbutton: 资料\nbutton: 请求踢出", After(last, "window: 峰会监视", PanelTitle));
                Assert.Contains("label: Host\nlabel: 76561198000000002", After(last, PanelTitle));
            }
        }

        [Fact]
        public void SummitWatchsBox_IsTranslated_AfterThePluginsToastWentFirst()
        {
            using var game = new Game();
            game.Cfg("[Network]\nEnableNetwork = false\n");
            // With the network off, the reload toast is the plug-in's only box; it is drawn before
            // SummitWatch's box appears on entering Lobby.
            var output = game.Run("key F8\nclick 重载名单\nkey F8\nroom Lobby\nshow\nquit");

            Assert.Contains("box: 黑名单：\\n黑名单已重新加载", output);
            Assert.Contains("box: 峰会监视\nlabel: Me\nlabel: 你", output);
        }

        [Fact]
        public void Diagnostics_LogTargetsStacksCallsAndHits_WithinTheirCounts()
        {
            using var game = new Game();
            var output = game.RunWith("1", "room Lobby\njoin 2 Bob -\nkey F6\nkey F8\nwait 2\nquit");

            int Count(string part) => Game.Count(output, part);
            // Fixed counts: 8 patched GUI targets, 5 stack-frame headers, 80 text calls ending at
            // #80, and 40 hits, so each log stops at its limit.
            Assert.Equal(8, Count("[DIAG] 已补丁目标: UnityEngine.GUI"));
            Assert.Equal(5, Count("[DIAG] ---- 调用栈帧"));
            Assert.Contains("[SummitWatch] SummitWatch.MiniOverlay::Draw", output);
            Assert.Equal(80, Count("[DIAG] IMGUI 文本调用 #"));
            Assert.Contains("IMGUI 文本调用 #80 ", output);
            Assert.Equal(40, Count("[DIAG] 汉化命中: "));
            Assert.Contains("汉化命中: Summit Watch => 峰会监视", output);
            // A plain Run without RunWith's "1" prints no diagnostics.
            Assert.DoesNotContain("[DIAG]", new Game().Run("room Lobby\nkey F6\nshow\nquit"));
        }
    }
}
