/*
 * Drives the blacklist window: opening it with its key, toggling settings and cycling the client
 * action, acting on player rows as host or client, and managing the personal list. It also covers
 * manual add and match rules, reloading and tolerant parsing of a hand-edited file, and toast
 * timing. Most tests turn the network off so only the personal list appears.
 */
using System;
using System.IO;
using Xunit;
using static SummitWatchCN.Tests.Game;

namespace SummitWatchCN.Tests
{
    public class WindowTests
    {
        /// <summary>
        /// Keeps downloads out of these tests, so only the personal list shows in the window.
        /// </summary>
        const string Offline = "[Network]\nEnableNetwork = false\n";
        /// <summary>
        /// Bob's id, kept separate from the Alice id used in the handling tests.
        /// </summary>
        const string Bob = "76561198000000003";

        /// <summary>The players list of the window that starts at "from".</summary>
        static string Players(string from)
        {
            // Starts at the current-room players header; if the header is missing, IndexOf returns
            // -1 and Substring throws, which fails the test.
            from = from.Substring(from.IndexOf("label: 当前大厅玩家", StringComparison.Ordinal));
            // Ends just before the personal-list header, so rows from the list below are excluded.
            return from.Substring(0, from.IndexOf("label: 个人黑名单", StringComparison.Ordinal));
        }

        [Fact]
        public void PanelKey_OpensAndClosesTheWindow_TitledWithTheKey()
        {
            using var game = new Game().Cfg("[General]\nBlacklistPanelKey = F9\n" + Offline);
            // F8 does nothing once the key is F9; F9 opens and then closes the window, so one of
            // three frames shows the title naming F9.
            var output = game.Run("key F8\nshow\nkey F9\nshow\nkey F9\nshow\nquit");
            Assert.Equal(1, Count(output, "window: 峰会监视 · 黑名单管理  （按 F9 关闭）"));
            // Outside any room, the players section shows the not-in-room line.
            Assert.Contains("label: 当前大厅玩家\nlabel: 当前不在大厅中。", output);
        }

        [Fact]
        public void Settings_EachToggleIsSavedToTheCfg_AndClientActionCycles()
        {
            using var game = new Game();
            var toggles = new[] { "启用黑名单", "主机自动踢出", "允许按名称匹配", "弹出提示", "踢出被无视后本地屏蔽", "本地屏蔽时静音", "本地屏蔽时隐藏", "启用网络黑名单" };
            // Each toggle is clicked once from its default of on. The client-action button is
            // clicked three times, each click on the label it currently shows: LocalBlock, then
            // LeaveRoom, then AskHost, ending on LogOnly.
            var output = game.Run("key F8\nclick " + string.Join("\nclick ", toggles) + "\nclick 非主机时：本地屏蔽\nclick 非主机时：离开大厅\nclick 非主机时：请求主机踢出\nshow\nquit");
            foreach (var t in toggles) Assert.Contains("toggle [ ]: " + t, LastFrame(output, "window: "));
            Assert.Contains("button: 非主机时：仅提示记录", LastFrame(output, "window: "));
            var cfg = File.ReadAllText(game.CfgPath);
            foreach (var key in new[] { "Enabled", "HostAutoKick", "MatchByName", "ToastsEnabled", "FallbackLocalBlock", "LocalMute", "LocalHide", "EnableNetwork" })
                Assert.Contains("\n" + key + " = false\n", cfg);
            Assert.Contains("ClientAction = LogOnly", cfg);

            // A second run clicks LogOnly and wraps back to LocalBlock, which is saved at once.
            Assert.Contains("button: 非主机时：本地屏蔽", game.Run("key F8\nclick 非主机时：仅提示记录\nshow\nquit"));
            Assert.Contains("ClientAction = LocalBlock", File.ReadAllText(game.CfgPath));
        }

        [Fact]
        public void PlayerRows_AsHost_ShowTheirState_AndTheirButtonsAct()
        {
            using var game = new Game().Cfg(Offline + "[Blacklist]\nKickRetrySeconds = 1\n").List(Game.Entry(Bob, "Bob"));
            // Alice's id is longer than a normal id, Bob is listed and ignores kicks, and Carl has
            // no id and also ignores kicks; KickRetrySeconds = 1 spaces the retries.
            var output = game.Run("room Lobby\njoin 2 Alice 7656119800000000212345678\njoin 3 Bob " + Bob + " ignores-kicks\njoin 4 Carl - ignores-kicks\n"
                + "key F8\nclick 屏蔽 3\nshow\nclick 资料 1\nclick 踢出 3\nwait 2.5\nshow\nplayers\nclick 加入黑名单 1\nwait 2\nshow\nquit");

            var first = Players(output);
            // The overlong id is shown cut short with an ellipsis, and an unlisted row offers add,
            // kick and block buttons.
            Assert.Contains("label: Alice\nlabel: 765611980000000021234…\nlabel: \nlabel: \nbutton: 资料\nbutton: 加入黑名单\nbutton: 踢出\nbutton: 屏蔽", first);
            // Listed Bob is already being kicked on arrival, and his button offers removal from
            // the list.
            Assert.Contains("label: Bob\nlabel: " + Bob + "\nlabel: \nlabel: 踢出中…\nbutton: 资料\nbutton: 移出黑名单\nbutton: 踢出", first);
            // The block click shows at once as Carl's local-block state.
            Assert.Contains("label: Carl\nlabel: (无ID)\nlabel: \nlabel: 已本地屏蔽\n", first);
            Assert.Contains("window: 玩家资料\nlabel: 名称：Alice", output);
            // A manual kick on Carl is retried, giving at least two kicks within "wait 2.5" at
            // 1-unit spacing.
            Assert.True(Count(output, "PlayerHandler.Kick: Carl") >= 2);
            Assert.Contains("4 Carl - muted=yes hidden=yes", output);
            Assert.Contains("label: Carl\nlabel: (无ID)\nlabel: \nlabel: 踢出中…", output);
            Assert.Contains("PlayerHandler.Kick: Alice", output);
            // Adding from a row saves the entry with the panel note and kicks the player, whose
            // row then disappears from the last frame.
            Assert.Contains("\"name\":\"Alice\",\"note\":\"面板手动加入\"", File.ReadAllText(game.ListPath));
            Assert.DoesNotContain("label: Alice", Players(LastFrame(output, "window: ")));
        }

        [Fact]
        public void PlayerRows_AsClient_DisableKick_MarkTheHost_AndRemoveFromTheList()
        {
            using var game = new Game().Cfg(Offline + "[Blacklist]\nClientAction = LogOnly\n").List(Game.Entry(Bob, "Bob"));
            var output = game.Run("room Lobby client\njoin 2 Hana 76561198000000009 host\njoin 3 Bob " + Bob + "\nkey F8\nshow\nclick 移出黑名单\nshow\nquit");
            // As a client the kick buttons are disabled, and the host's row carries the host mark.
            Assert.Contains("label: Hana\nlabel: 76561198000000009\nlabel: 主机\nlabel: \nbutton: 资料\nbutton: 加入黑名单\nbutton (disabled): 踢出", output);
            Assert.Contains("label: Bob\nlabel: " + Bob + "\nlabel: \nlabel: 黑名单\nbutton: 资料\nbutton: 移出黑名单\nbutton (disabled): 踢出", output);
            // After removal, Bob's row loses its state and offers add again, and the saved list no
            // longer holds his id.
            Assert.Contains("label: Bob\nlabel: " + Bob + "\nlabel: \nlabel: \nbutton: 资料\nbutton: 加入黑名单", Players(LastFrame(output, "window: ")));
            Assert.DoesNotContain(Bob, File.ReadAllText(game.ListPath));
        }

        [Fact]
        public void PersonalList_NewestFirst_CopiesSubmitsAndRemoves_SavingAtOnce()
        {
            // Old is listed before New, but the window shows New first.
            using var game = new Game().Cfg(Offline).List(Game.Entry("76561198000000011", "Old", "first"), Game.Entry("76561198000000012", "New", "second"));
            string listDuringRun = null;
            // The Action reads the list file mid-run, right after the remove, before quit could
            // save it.
            var output = game.Run("key F8\nshow\nclick 复制ID\nclick 投稿\nclick 移除 2\nshow\n@until 个人黑名单（1）", (Action)(() => listDuringRun = File.ReadAllText(game.ListPath)), "quit");

            // Rows show name, id, note and added time, then copy, submit and remove buttons.
            Assert.Contains("label: 个人黑名单（2）\nlabel: New\nlabel: 76561198000000012\nlabel: second\nlabel: 2026-01-01 00:00:00\nbutton: 复制ID\nbutton: 投稿\nbutton: 移除\nlabel: Old", output);
            Assert.Contains("[Clipboard] 76561198000000012\n", output);
            // Submit copies a report template built from the entry's id, name and note, then opens
            // the submission page.
            Assert.Contains("[Clipboard] 被举报人 SteamID64: 76561198000000012\\n名称: New\\n理由: second\\n投稿人联系方式: （请填写，便于回访）", output);
            Assert.Contains("[Application.OpenURL] https://blacklist-admin.example/SummitWatchCN/admin.html#submit", output);
            // "移除 2" removed the second row, Old, and the file already reflects it, so removal
            // saves at once.
            Assert.Contains("76561198000000012", listDuringRun);
            Assert.DoesNotContain("76561198000000011", listDuringRun);
        }

        [Fact]
        public void ManualAdd_NeedsANameOrId_Refuses17DigitMisses_AndUpdatesAKnownEntry()
        {
            using var game = new Game().Cfg(Offline).List(Game.Entry("76561198000000020", "Known", "old"));
            // Fields 1 to 3 are name, id and note. The id ending in x and the 16-digit id are both
            // refused; the 17-digit 21 adds a new entry, and id 20 updates the known entry.
            var output = game.Run("key F8\nshow\ntype 1 Zed\ntype 2 7656119800000002\nclick 添加\ntype 2 7656119800000002x\nclick 添加\nshow\n"
                + "type 2 76561198000000021\ntype 3 new one\nclick 添加\nshow\ntype 2 76561198000000020\ntype 3 updated\nclick 添加\nshow\nquit");

            // With every field empty, the add button is disabled.
            Assert.Contains("label: 名称:\ntextfield: \nlabel: SteamID/平台ID:\ntextfield: \nlabel: 备注:\ntextfield: \nbutton (disabled): 添加", output);
            Assert.Contains("box: 黑名单：\\nSteamID64 应为 17 位纯数字，请检查", output);
            // After a refused add, the typed fields remain so they can be corrected.
            Assert.Contains("textfield: Zed\nlabel: SteamID/平台ID:\ntextfield: 7656119800000002x\nlabel: 备注:\ntextfield: \nbutton: 添加", output);
            Assert.Contains("box: 黑名单：\\n已添加黑名单: Zed", output);
            Assert.Contains("box: 黑名单：\\n已更新黑名单条目: 76561198000000020", output);
            var list = File.ReadAllText(game.ListPath);
            // Two entries in the end: the update of id 20 added none, and it kept the name Known
            // while taking the new note.
            Assert.Equal(2, Count(list, "\"id\""));
            Assert.Contains("{\"id\":\"76561198000000020\",\"name\":\"Known\",\"note\":\"updated\"", list);
            Assert.Contains("{\"id\":\"76561198000000021\",\"name\":\"Zed\",\"note\":\"new one\"", list);
        }

        [Fact]
        public void Add_MatchesByIdFirst_ThenByNameInAnyCase_AndNeverBlanksAField()
        {
            using var game = new Game().Cfg(Offline).List(Game.Entry("76561198000000030", "Bea", "keep"), Game.Entry("", "Cy", "solo"));
            // The add with id 30 matches Bea by id. The final add, with id 31 and name cy, matches
            // the name-only entry Cy despite case.
            game.Run("key F8\ntype 1 Renamed\ntype 2 76561198000000030\nclick 添加\ntype 1  cY \nclick 添加\ntype 2 76561198000000031\ntype 1 cy\nclick 添加\nquit");
            var list = File.ReadAllText(game.ListPath);
            Assert.Equal(2, Count(list, "\"id\""));
            // The matched entry takes the new name, and the note not typed again keeps its old
            // value.
            Assert.Contains("{\"id\":\"76561198000000030\",\"name\":\"Renamed\",\"note\":\"keep\"", list);
            // Cy gains the id and the typed name but keeps the note solo, and no third entry
            // appears, so empty fields never blank stored ones.
            Assert.Contains("{\"id\":\"76561198000000031\",\"name\":\"cy\",\"note\":\"solo\"", list);
        }

        [Fact]
        public void Reload_ReadsAHandEditedFile_AndOpenFileOpensItsAddress()
        {
            using var game = new Game().Cfg(Offline);
            // Once the window shows zero entries, the Action writes a new list file behind the
            // running game; reload reads it, and open file logs a file URL of the list path.
            var output = game.Run("key F8\nshow\n@until 个人黑名单（0）", (Action)(() => game.List(Game.Entry("76561198000000040", "Edited"))),
                "click 重载名单\nshow\nclick 打开文件\nquit");
            Assert.Contains("box: 黑名单：\\n黑名单已重新加载", output);
            Assert.Contains("label: 个人黑名单（1）\nlabel: Edited", output);
            Assert.Contains("[Application.OpenURL] file:///" + game.ListPath, output);
        }

        [Fact]
        public void Store_RoundTripsEscapes_AndReadsAHandEditedFileTolerantly()
        {
            using var game = new Game().Cfg(Offline);
            game.Write(game.ListPath, "// edited by hand\n{ \"entries\" : [\n  { \"name\": \"Solo\" , \"extra\": 5, \"flag\": true, \"tags\": [\"a\", \"b\"] },\n"
                + "  {\"id\":\"76561198000000050\",\"note\":null},\n  {\"id\":\"76561198000000051\",\"name\":\"q\\\"u\\\\o\\nte\\u00e9\\t\"},\n],\n\"version\": 1 }");
            var output = game.Run("key F8\nshow\nquit");
            Assert.Contains("label: 个人黑名单（3）", output);
            Assert.Contains("label: q\"u\\o\\nteé\t\nlabel: 76561198000000051", output);
            Assert.Contains("label: (未记录名称)\nlabel: 76561198000000050\nlabel: \n", output);
            Assert.Contains("label: Solo\nlabel: (仅按名称匹配)\nlabel: \n", output);

            var saved = File.ReadAllText(game.ListPath);
            // The first run rewrites the file in normal form with empty note and added fields,
            // keeping é as a literal character.
            Assert.Contains("{\"id\":\"76561198000000051\",\"name\":\"q\\\"u\\\\o\\nteé\\t\",\"note\":\"\",\"added\":\"\"}", saved);
            game.Run("quit");
            // A second run's save writes identical text, so loading and saving round-trip.
            Assert.Equal(saved, File.ReadAllText(game.ListPath));
        }

        [Fact]
        public void Toast_ShowsSixSeconds_AndANewerOneReplacesIt()
        {
            using var game = new Game().Cfg(Offline).List(Game.Entry("76561198000000060", "Toasty"));
            // The copy toast is replaced by the reload toast before any frame. The reload toast
            // shows at 0 and after "wait 5", and is gone after one more wait, at 6 in all.
            var output = game.Run("key F8\nclick 复制ID\nclick 重载名单\nshow\nwait 5\nshow\nwait 1\nshow\nquit");
            // Everything after the clipboard line lacks the copy toast, so the newer toast fully
            // replaced it.
            Assert.DoesNotContain("已复制ID", output.Substring(output.IndexOf("[Clipboard]") + 1));
            Assert.Equal(2, Count(output, "box: 黑名单：\\n黑名单已重新加载"));
        }
    }
}
