/*
 * Tests the network blacklist against a local JsonServer. It covers download at start, on manual
 * sync and on the refresh timer; cache writing and use when downloads fail; the off switch; and a
 * parser fed awkward JSON. Script "@until" steps pair with Actions that change the server's body
 * or read its request count between phases.
 */
using System;
using System.IO;
using Xunit;

namespace SummitWatchCN.Tests
{
    public class NetworkTests
    {
        const string Me = "76561198000000001";

        /// <summary>
        /// Builds a list body with count copies of one entry and Me as the only admin, so the panel
        /// shows the admin marker.
        /// </summary>
        static string List(int count) =>
            "{\"admins\":[\"" + Me + "\"],\"entries\":[" + string.Join(",", Array.ConvertAll(new int[count], _ => "{\"id\":\"76561198000000070\",\"name\":\"Net\",\"reason\":\"r\"}"))
            + "],\"pardons\":[]}";

        /// <summary>
        /// RefreshMinutes = 1 makes a refresh fall due after 60 seconds of waiting.
        /// </summary>
        static Game Pointing(string url, string more = "") => new Game().Cfg("[Network]\nNetworkUrl = " + url + "\nRefreshMinutes = 1\n" + more);

        [Fact]
        public void List_IsDownloadedAtStart_OnSyncAndEveryRefreshMinutes_CachedAndShown()
        {
            using var server = new JsonServer(List(1));
            using var game = Pointing(server.Url);
            int before = 0;
            // Phases: the start download shows 1 entry, then the body becomes 2 and a manual sync
            // reports 2. The body then becomes 3 and the request count is saved. After "wait 20"
            // there is no new request, and after another 41 (61 in all, past 60) the refresh
            // reports 3.
            var output = game.Run("room Lobby\nkey F8\n@until label: （已同步 1 条", (Action)(() => server.Body = List(2)),
                "click 立即同步\n@until 网络黑名单同步成功：封禁 2 条", (Action)(() => { server.Body = List(3); before = server.Requests; }),
                "wait 20\n@until button: 立即同步", (Action)(() => Assert.Equal(before, server.Requests)), "wait 41\n@until 网络黑名单来源\nquit");

            // The failure of the built-in address is logged before the source line of the
            // configured server, so both are tried and the built-in one comes first.
            Assert.True(output.IndexOf("网络黑名单下载失败 [https://api.blacklist-mirror.example/blacklist]") < output.IndexOf("网络黑名单来源: " + server.Url));
            Assert.Matches("label: （已同步 1 条 · \\d\\d:\\d\\d）\nlabel: 【你是网络名单管理员】\nbutton: 立即同步\nlabel: 网络黑名单（只读同步；以 SteamID 为主、名称为辅）\n"
                + "label: 76561198000000070\nlabel: Net\nlabel: r\n", output);
            Assert.Contains("box: 黑名单：\\n网络黑名单同步成功：封禁 1 条，赦免观察 0 条（来源 " + server.Url + "）", output);
            Assert.Contains("网络黑名单已同步：封禁 3 条", output);
            // The cache holds the last body exactly as received.
            Assert.Equal(List(3), File.ReadAllText(game.CachePath));
        }

        [Fact]
        public void WhenBothAddressesFail_TheCacheIsUsed_ElseTheFailureIsShown()
        {
            string closed;
            // Disposing the server right away leaves a URL that nothing answers.
            using (var gone = new JsonServer("")) closed = gone.Url;
            using var cached = Pointing(closed, "[Blacklist]\nHostAutoKick = false\n");
            // A cache written before start is the only source once both addresses fail; it still
            // drives detection of the joined id.
            cached.Write(cached.CachePath, List(1));
            var output = cached.Run("room Lobby\njoin 2 Net 76561198000000070\nkey F8\n@until 已使用本地缓存的网络黑名单\nshow\nquit");
            Assert.Matches("label: （离线·已缓存 1 条 · \\d\\d:\\d\\d）", output);
            Assert.Contains("box: 黑名单：\\n网络同步失败，已使用本地缓存（封禁 1 条）", output);
            Assert.Contains("[黑名单附属] 发现黑名单玩家 Net（ID: 76561198000000070）", output);

            using var none = Pointing(closed);
            output = none.Run("key F8\n@until 网络不可用且无缓存\nshow\nquit");
            Assert.Matches("label: （同步失败：.+）\nbutton: 立即同步\nlabel: 网络黑名单（只读同步；以 SteamID 为主、名称为辅）\nlabel: 网络名单为空。", output);
            Assert.Contains("box: 黑名单：\\n网络同步失败且无本地缓存：", output);
            // A failed sync with no cache writes no cache file.
            Assert.False(File.Exists(none.CachePath));
        }

        [Fact]
        public void NetworkListOff_DownloadsNothing_AndShowsNoList()
        {
            using var server = new JsonServer(List(1));
            using var game = Pointing(server.Url, "EnableNetwork = false\n");
            var output = game.Run("room Lobby\njoin 2 Net 76561198000000070\nkey F8\nwait 2\nshow\nquit");
            Assert.Equal(0, server.Requests);
            Assert.Contains("toggle [ ]: 启用网络黑名单\nlabel: （已关闭，仅使用个人名单）\nbutton: 立即同步\nlabel: 手动添加", output);
            Assert.DoesNotContain("发现黑名单玩家", output);
        }

        [Fact]
        public void Parser_ReadsEscapes_NestedBrackets_UnbalancedBracketsInStrings_MissingFields_AndNonNumericStrikes()
        {
            // Bodies carry escaped quotes, backslashes and tabs, nested arrays and objects in an
            // unknown field, brackets inside strings, an entry with only an id, and a pardon whose
            // strikes value is text.
            using var server = new JsonServer("{\"entries\":[{\"id\":\"76561198000000081\",\"name\":\"a\\\"b\\\\c\\td\",\"reason\":\"[x] {y}\",\"tags\":[[1],{\"k\":[2]}]},"
                + "{\"id\":\"76561198000000083\",\"name\":\"[CN\",\"reason\":\"spam }:(\"},{\"id\":\"76561198000000082\"}],\"pardons\":[{\"id\":\"76561198000000082\",\"until\":\"2999-01-01\",\"strikes\":\"two\"}],\"admins\":[]}");
            using var game = Pointing(server.Url);
            var output = game.Run("key F8\n@until 网络黑名单来源\nshow\nquit");
            // Entries stay in server order; the id-only entry shows the no-name label, and its
            // pardon shows as an observed pardon with an empty reason.
            Assert.Contains("label: 76561198000000081\nlabel: a\"b\\ctd\nlabel: [x] {y}\nlabel: 76561198000000083\nlabel: [CN\nlabel: spam }:(\nlabel: 76561198000000082\nlabel: (无名称)\nlabel: 限时赦免观察中\nlabel: \n", output);
            Assert.Contains("赦免观察 1 条", output);
            // An empty admins array leaves the admin marker off even though the list loaded.
            Assert.DoesNotContain("【你是网络名单管理员】", output);
        }
    }
}
