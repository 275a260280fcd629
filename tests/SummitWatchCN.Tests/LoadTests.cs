/*
 * Checks a first start in an empty game folder. The plug-in logs its load and both patch installs,
 * and F8 opens the blacklist window listing the joined player. The cfg gets every setting written
 * with its default, and an empty list file is created.
 */
using System.IO;
using Xunit;

namespace SummitWatchCN.Tests
{
    public class LoadTests
    {
        [Fact]
        public void Start_LoadsThePlugin_WritesEverySetting_CreatesAnEmptyList_RunsTheManager()
        {
            using var game = new Game();
            var output = game.Run("room Lobby\njoin 2 Alice 76561198000000002\nkey F8\nshow\nquit");

            Assert.Contains("SummitWatch 汉化与黑名单附属 v1.1.0 已加载。", output);
            Assert.Contains("界面汉化补丁已安装", output);
            Assert.Contains("KickPatch 已安装", output);
            Assert.Contains("window: 峰会监视 · 黑名单管理  （按 F8 关闭）", output);
            Assert.Contains("label: Alice\nlabel: 76561198000000002", output);

            var cfg = File.ReadAllText(game.CfgPath);
            // NetworkUrl is only checked up to its scheme, and the other keys must appear with
            // their exact default values.
            foreach (var key in new[] { "LocalizationEnabled = true", "BlacklistPanelKey = F8", "Enabled = true", "ToastsEnabled = true",
                "HostAutoKick = true", "MatchByName = true", "ClientAction = LocalBlock", "KickRetrySeconds = 3", "KickMaxRetries = 5",
                "FallbackLocalBlock = true", "LocalMute = true", "LocalHide = true", "EnableNetwork = true", "NetworkUrl = https://",
                "RefreshMinutes = 10", "AutoBlacklistOnHostKick = true", "DefaultPardonDays = 7" })
                Assert.Contains(key, cfg);
            Assert.Matches("\"entries\": \\[\\s*\\]", File.ReadAllText(game.ListPath));
        }
    }
}
