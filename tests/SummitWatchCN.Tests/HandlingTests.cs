/*
 * Drives a scripted game through each way the blacklist reacts when a listed player joins. It
 * covers host kicks with retries and a local-block fallback, the client actions (local block,
 * leave, ask the host, log only), network-list pardons, once-per-room handling, auto-listing on
 * the host's own kick, and saving on quit. Each test builds a Game from a cfg and a personal list,
 * then runs a script of room, join, wait, show and players commands. It asserts on the printed
 * log, the toasts, the player listings or the saved list file.
 */
using System.IO;
using System.Linq;
using Xunit;
using static SummitWatchCN.Tests.Game;

namespace SummitWatchCN.Tests
{
    public class HandlingTests
    {
        /// <summary>
        /// The id most tests put on the personal list; Listed pairs it with the name Alice and a
        /// note.
        /// </summary>
        const string AliceId = "76561198000000002";
        /// <summary>
        /// Log prefix printed when a listed player is detected; tests append a name, so the rest of
        /// the line may vary.
        /// </summary>
        const string Found = "[黑名单附属] 发现黑名单玩家 ";

        /// <summary>
        /// With an empty cfg the defaults apply, which include HostAutoKick = true, so Listed games
        /// kick as host unless a test overrides it.
        /// </summary>
        static Game Listed(string cfg = "") => new Game().Cfg(cfg).List(Game.Entry(AliceId, "Alice", "test"));

        [Fact]
        public void Host_KicksAListedId_UntilThePlayerHasLeft()
        {
            using var game = Listed();
            // The two show frames straddle the wait, so the first catches the kick toast and the
            // second the departure toast.
            var output = game.Run("room Lobby\njoin 2 Alice " + AliceId + "\nshow\nwait 2\nshow\nplayers\nquit");

            Assert.Contains("box: 黑名单：\\n发现黑名单玩家 Alice，正在踢出…", output);
            Assert.Contains("[Game] PlayerHandler.Kick: Alice (actor 2)\n", output);
            Assert.Contains("[Photon] CloseConnection: Alice (actor 2)\n", output);
            Assert.Contains("[SummitWatch evidence] [黑名单附属] 主机踢出 Alice（ID: " + AliceId + "），原因：进房自动踢出", output);
            Assert.Contains("box: 黑名单：\\nAlice 已被踢出大厅", output);
            Assert.Contains("[SummitWatch evidence] [黑名单附属] Alice 已离开大厅，踢出成功", output);
            // LastFrame finds the last players listing by its "1 Me " row; Alice's row is absent
            // there, so the kick really removed her.
            Assert.DoesNotContain("2 Alice", LastFrame(output, "1 Me "));
        }

        [Fact]
        public void NameMatching_IgnoresCase_OnlyForEntriesWithoutId_AndOnlyWhileMatchByNameIsOn()
        {
            // CHEATER's id is on no entry but matches the name-only entry "cheater" despite case;
            // Bob's entry carries another id, so his name alone must not match.
            const string script = "room Lobby\njoin 2 CHEATER 76561198000000002\njoin 3 Bob 76561198000000003\nwait 1.5\nquit";
            using var on = new Game().Cfg("[Blacklist]\nHostAutoKick = false\n").List(Game.Entry("", "cheater"), Game.Entry("76561198000000099", "Bob"));
            var output = on.Run(script);
            Assert.Contains(Found + "CHEATER（ID: 76561198000000002）", output);
            Assert.DoesNotContain(Found + "Bob", output);

            // The same script with MatchByName off finds nothing, even though the name-only entry
            // is still listed.
            using var off = new Game().Cfg("[Blacklist]\nHostAutoKick = false\nMatchByName = false\n").List(Game.Entry("", "cheater"));
            Assert.DoesNotContain(Found, off.Run(script));
        }

        [Fact]
        public void KicksIgnored_AreRetriedWithTheirSpacing_UpToTheLimit_ThenTheFallbackBlocksWhileThePlayerStays()
        {
            // ignores-kicks keeps Alice in the room through every kick, so only the retry and
            // fallback paths can act.
            const string script = "room Lobby\njoin 2 Alice " + AliceId + " ignores-kicks\nshow\nwait 1\nplayers\nwait 9\nshow\nplayers\nwait 2\nplayers\nquit";
            using var game = Listed("[Blacklist]\nKickRetrySeconds = 2\nKickMaxRetries = 3\n");
            var output = game.Run(script);

            // The text before the first players listing covers only "wait 1", which is shorter
            // than the 2-unit retry spacing, so just the first kick has happened.
            Assert.Equal(1, Count(output.Substring(0, output.IndexOf("1 Me ")), "PlayerHandler.Kick"));
            // The total of three equals KickMaxRetries = 3, so kicking stops at the limit although
            // Alice never leaves.
            Assert.Equal(3, Count(output, "PlayerHandler.Kick"));
            Assert.Contains("box: 黑名单：\\nAlice 无视了踢出（疑似作弊菜单拦截），已在本地屏蔽", output);
            // Both listings taken after the retries are spent show her muted and hidden, so the
            // fallback block holds while she stays.
            Assert.Equal(2, Count(output, "2 Alice " + AliceId + " muted=yes hidden=yes"));

            // With FallbackLocalBlock off, the toast loses its local-block clause and she is never
            // muted.
            using var noFallback = Listed("[Blacklist]\nKickRetrySeconds = 2\nKickMaxRetries = 3\nFallbackLocalBlock = false\n");
            output = noFallback.Run(script);
            Assert.Contains("box: 黑名单：\\nAlice 无视了踢出（疑似作弊菜单拦截）\n", output);
            Assert.Contains("2 Alice " + AliceId + " muted=no hidden=no", output);
            Assert.DoesNotContain("muted=yes", output);
        }

        [Fact]
        public void Host_WithHostAutoKickOff_OnlyShowsTheToast()
        {
            using var game = Listed("[Blacklist]\nHostAutoKick = false\n");
            var output = game.Run("room Lobby\njoin 2 Alice " + AliceId + "\nshow\nwait 2\nplayers\nquit");
            Assert.Contains("box: 黑名单：\\n发现黑名单玩家 Alice（主机自动踢出已关闭，可在黑名单窗口手动踢出）", output);
            // Removing "KickPatch" strips the patch-install message, so any "Kick" left would come
            // from a kick call or kick log line.
            Assert.DoesNotContain("Kick", output.Replace("KickPatch", ""));
            Assert.Contains("2 Alice " + AliceId + " muted=no hidden=no", output);
        }

        /// <summary>
        /// Script preamble: enter Lobby as a client, with Hana as host on actor 3; tests append
        /// their own joins.
        /// </summary>
        const string AsClient = "room Lobby client\njoin 3 Hana 76561198000000009 host\n";

        [Fact]
        public void Client_LocalBlock_MutesAndHides_AsLocalMuteAndLocalHideSay()
        {
            using var muteOnly = Listed("[Blacklist]\nLocalHide = false\n");
            var output = muteOnly.Run(AsClient + "join 2 Alice " + AliceId + "\nshow\nwait 1\nplayers\nquit");
            Assert.Contains("box: 黑名单：\\n发现黑名单玩家 Alice，已在本地屏蔽", output);
            Assert.Contains("[SummitWatch evidence] [黑名单附属] 已在本地屏蔽 Alice", output);
            // LocalHide = false leaves her visible while still muted, and Hana, who is not listed,
            // is untouched.
            Assert.Contains("2 Alice " + AliceId + " muted=yes hidden=no", output);
            Assert.Contains("3 Hana 76561198000000009 muted=no hidden=no", output);

            using var hideOnly = Listed("[Blacklist]\nLocalMute = false\n");
            Assert.Contains("2 Alice " + AliceId + " muted=no hidden=yes", hideOnly.Run(AsClient + "join 2 Alice " + AliceId + "\nwait 1\nplayers\nquit"));
        }

        [Fact]
        public void Client_LeaveRoom_LeavesOncePerRoom()
        {
            // Carl is listed by name only and joins with "-" for no id.
            using var game = new Game().Cfg("[Blacklist]\nClientAction = LeaveRoom\n").List(Game.Entry(AliceId, "Alice"), Game.Entry("", "Carl"));
            var output = game.Run(AsClient + "join 2 Alice " + AliceId + "\njoin 4 Carl -\nshow\nwait 2\n"
                + "room Other client\njoin 3 Hana 76561198000000009 host\njoin 2 Alice " + AliceId + "\nwait 2\nquit");
            // Two leaves: one in Lobby although both Alice and Carl are listed there, and one more
            // in Other, so leaving is once per room.
            Assert.Equal(2, Count(output, "[Photon] Me (actor 1) left room"));
            Assert.Contains("box: 黑名单：\\n发现黑名单玩家 Alice，正在离开大厅…", output);
            // The reason names Alice both times, so Carl, found after Alice in the same room, adds
            // no second leave.
            Assert.Equal(2, Count(output, "[黑名单附属] 因黑名单玩家 Alice（ID: " + AliceId + "） 离开大厅"));
        }

        [Fact]
        public void Client_AskHost_RequestsOnceWhenTheHostRunsSummitWatch_ElseBlocksLocally()
        {
            using var game = Listed("[Blacklist]\nClientAction = AskHost\n");
            // hostmod on means the host runs SummitWatch; despite "wait 3", exactly one request is
            // sent.
            var output = game.Run(AsClient + "hostmod on\njoin 2 Alice " + AliceId + "\nshow\nwait 3\nplayers\nquit");
            Assert.Equal(1, Count(output, "[SummitWatch] asked the host to kick Alice (actor 2)"));
            Assert.Contains("box: 黑名单：\\n发现黑名单玩家 Alice，已请求主机踢出", output);
            Assert.Contains("2 Alice " + AliceId + " muted=no hidden=no", output);

            // The same Game is reused with hostmod off: no request is made, and the default mute
            // and hide block applies instead.
            output = game.Run(AsClient + "hostmod off\njoin 2 Alice " + AliceId + "\nshow\nwait 1\nplayers\nquit");
            Assert.DoesNotContain("asked the host", output);
            Assert.Contains("box: 黑名单：\\n发现黑名单玩家 Alice，主机未装 Summit Watch，已本地屏蔽", output);
            Assert.Contains("2 Alice " + AliceId + " muted=yes hidden=yes", output);
        }

        [Fact]
        public void Client_LogOnly_OnlyShowsTheToast()
        {
            using var game = Listed("[Blacklist]\nClientAction = LogOnly\n");
            var output = game.Run(AsClient + "join 2 Alice " + AliceId + "\nshow\nwait 1\nplayers\nquit");
            Assert.Contains("box: 黑名单：\\n发现黑名单玩家 Alice（当前为仅提示模式）", output);
            Assert.Contains("2 Alice " + AliceId + " muted=no hidden=no", output);
            Assert.DoesNotContain("[Photon] Me (actor 1) left room", output);
        }

        [Fact]
        public void NetworkList_BannedIdsAreHandled_UnlessPardonedUntilAFutureTime()
        {
            // Entries end in 2 to 5, since Range(2, 4) yields 2..5. The pardons are for 03 until a
            // far-future time, 04 until a past time, and 05 with an unparsable time.
            using var server = new JsonServer("{\"entries\":[" + string.Join(",", Enumerable.Range(2, 4).Select(i => "{\"id\":\"7656119800000000" + i + "\",\"name\":\"N" + i + "\"}"))
                + "],\"pardons\":[{\"id\":\"76561198000000003\",\"until\":\"2999-01-01 00:00:00\"},{\"id\":\"76561198000000004\",\"until\":\"2001-01-01\"},"
                + "{\"id\":\"76561198000000005\",\"until\":\"someday\"}]}");
            // HostAutoKick is off so only detection is logged, and every listed id comes from the
            // network list.
            using var game = new Game().Cfg("[Blacklist]\nHostAutoKick = false\n[Network]\nNetworkUrl = " + server.Url + "\n");
            var output = game.Run("room Lobby\njoin 2 P2 76561198000000002\njoin 3 P3 76561198000000003\njoin 4 P4 76561198000000004\n"
                + "join 5 P5 76561198000000005\n@until 网络黑名单来源\nwait 1.5\nquit");

            // Only the unexpired pardon spares its player; the expired pardon and the unparsable
            // one count as no pardon, so P4 and P5 are still found.
            Assert.Contains(Found + "P2", output);
            Assert.DoesNotContain(Found + "P3", output);
            Assert.Contains(Found + "P4", output);
            Assert.Contains(Found + "P5", output);
        }

        [Fact]
        public void EachPlayer_IsHandledOncePerRoom_AgainAfterLeavingAndJoining_AndNotAtAllWhenDisabled()
        {
            using var game = Listed("[Blacklist]\nHostAutoKick = false\n");
            var output = game.Run("room Lobby\njoin 2 Alice " + AliceId + "\nwait 3\nleave 2\nwait 1\njoin 2 Alice " + AliceId
                + "\nwait 2\nroom Other\njoin 2 Alice " + AliceId + "\nwait 2\nquit");
            // Three detections: the first join, the rejoin after "leave 2", and the join in Other.
            // The 3-unit wait inside Lobby brings no repeat.
            Assert.Equal(3, Count(output, "[Info: SummitWatch 汉化与黑名单] " + Found + "Alice"));

            using var disabled = Listed("[Blacklist]\nEnabled = false\n");
            // With Enabled = false, even a listed id joining as host produces no detection line.
            Assert.DoesNotContain(Found, disabled.Run("room Lobby\njoin 2 Alice " + AliceId + "\nwait 2\nquit"));
        }

        [Fact]
        public void HostsOwnKick_AddsThePlayerOnce_UnlessOffDisabledOrNotHost()
        {
            // Rex ignores kicks, so he is still present for the second "kick 2", which tests that
            // a repeated kick does not add him twice.
            const string script = "room Lobby\njoin 2 Rex 76561198000000007 ignores-kicks\nshow\nkick 2\nshow\nkick 2\nwait 2\nquit";
            using var game = new Game();
            var output = game.Run(script);
            Assert.Contains("box: 黑名单：\\n已自动把被踢出玩家 Rex 加入本地黑名单。", output);
            var list = File.ReadAllText(game.ListPath);
            // Exactly one entry for his id, and the auto note is stored with his name.
            Assert.Equal(1, Count(list, "\"id\":\"76561198000000007\""));
            Assert.Contains("\"name\":\"Rex\",\"note\":\"主机踢出自动拉黑\"", list);

            // Either the feature switch or the whole blacklist switch off leaves the list without
            // Rex.
            foreach (var cfg in new[] { "[Blacklist]\nAutoBlacklistOnHostKick = false\n", "[Blacklist]\nEnabled = false\n" })
            {
                using var off = new Game().Cfg(cfg);
                off.Run(script);
                Assert.DoesNotContain("Rex", File.ReadAllText(off.ListPath));
            }
            using var client = new Game();
            // The same kick as a client never adds him.
            client.Run(AsClient + "join 2 Rex 76561198000000007\nshow\nkick 2\nwait 1\nquit");
            Assert.DoesNotContain("Rex", File.ReadAllText(client.ListPath));
        }

        [Fact]
        public void Quitting_SavesTheList()
        {
            using var game = Listed();
            game.Run("quit");
            // Quitting writes the list even with no change, in the version 1 layout with one entry
            // per line.
            Assert.StartsWith("{\n  \"version\": 1,\n  \"entries\": [\n    {\"id\":\"" + AliceId + "\",\"name\":\"Alice\"", File.ReadAllText(game.ListPath));
        }

        [Fact]
        public void ToastsEnabledOff_ShowsNoToast_ButStillActs()
        {
            using var game = Listed("[Blacklist]\nToastsEnabled = false\n");
            // F8 opens the panel so the Toasts toggle shows unchecked; the kick still happens
            // while no blacklist box is drawn.
            var output = game.Run("room Lobby\njoin 2 Alice " + AliceId + "\nkey F8\nshow\nwait 2\nshow\nquit");
            Assert.Contains("PlayerHandler.Kick: Alice", output);
            Assert.Contains("toggle [ ]: 弹出提示", output);
            Assert.DoesNotContain("box: 黑名单", output);
        }
    }
}
