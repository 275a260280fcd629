/*
 * Draws a draggable IMGUI window with five sections, top to bottom: settings toggles, the other
 * players in the current Photon room, the personal list held by BlacklistStore, the network list
 * from NetworkBlacklist, and a manual-add form. Edits to the personal list go straight to
 * BlacklistStore. Kicks, blocks, adding room players and toasts go through the BlacklistManager
 * given to the constructor. The window rectangle, scroll positions and manual-add text live in
 * fields so they survive from one GUI pass to the next, while everything else is re-read on each
 * Draw call.
 */
using System;
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace SummitWatchCN.Blacklist
{
    /// <summary>
    /// 黑名单独立窗口：管理个人名单、查看网络名单、把当前大厅玩家一键加入黑名单/踢出/屏蔽。
    /// </summary>
    public sealed class BlacklistWindow
    {
        private readonly BlacklistManager _mgr;

        /// <summary>
        /// GUILayout.Window uses this number to keep track of the window between frames, so it must
        /// stay the same every frame and differ from other windows' IDs.
        /// </summary>
        private const int WindowId = 1398240999; // 固定 ID，避免与其它模组冲突

        /// <summary>
        /// Starting position and size; Draw overwrites it with the value GUILayout.Window returns,
        /// which is how dragging carries over between frames.
        /// </summary>
        private Rect _rect = new Rect(80f, 120f, 780f, 680f);
        /// <summary>
        /// One position per scroll view, fed back into BeginScrollView each frame; without these
        /// fields every view would jump back to the top on each pass.
        /// </summary>
        private Vector2 _playerScroll, _listScroll, _netScroll;

        // 手动添加字段
        private string _newName = "";
        private string _newId = "";
        private string _newNote = "";
        /// <summary>
        /// Holds the last NetworkBlacklist.LastResult that was already shown, so DrawNetwork toasts
        /// each new result once rather than on every GUI pass.
        /// </summary>
        private string _lastToastResult = "";

        /// <summary>
        /// Draw returns immediately while this is false, so nothing is laid out or handled while
        /// the window is closed.
        /// </summary>
        public bool IsOpen;

        public BlacklistWindow(BlacklistManager mgr)
        {
            _mgr = mgr;
        }

        /// <summary>
        /// The title is rebuilt from PanelKey on every call, so a rebound key shows in the title
        /// straight away.
        /// </summary>
        public void Draw()
        {
            if (!IsOpen) return;
            Ui.Ensure();
            var key = BlacklistConfig.PanelKey.Value.ToString();
            var title = "峰会监视 · 黑名单管理  （按 " + key + " 关闭）";
            _rect = GUILayout.Window(WindowId, _rect, DrawWindow, title, Ui.Window);
        }

        /// <summary>
        /// Window callback for GUILayout.Window; sections are drawn in this fixed order.
        /// GUI.DragWindow comes last so the controls drawn above get mouse input first and only the
        /// leftover area drags the window.
        /// </summary>
        private void DrawWindow(int id)
        {
            DrawConfig();
            GUILayout.Space(6);
            DrawCurrentPlayers();
            GUILayout.Space(6);
            DrawBlacklist();
            GUILayout.Space(6);
            DrawNetwork();
            GUILayout.Space(6);
            DrawManualAdd();
            GUILayout.Space(4);
            GUILayout.Label("数据文件：BepInEx/config/summitwatch-blacklist.json（ID 即平台ID，通常为 SteamID64）；本地屏蔽/静音只影响你自己，主机踢出对全大厅生效。", Ui.Small);
            GUI.DragWindow();
        }

        // ---------------------------------------------------------------- 配置项

        private void DrawConfig()
        {
            GUILayout.BeginHorizontal();
            ConfigToggle(BlacklistConfig.Enabled, "启用黑名单", 110);
            ConfigToggle(BlacklistConfig.HostAutoKick, "主机自动踢出", 130);
            ConfigToggle(BlacklistConfig.MatchByName, "允许按名称匹配", 140);
            ConfigToggle(BlacklistConfig.ToastsEnabled, "弹出提示", 100);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            // Clicking moves ClientAction to the next ClientBlockAction value in declaration order
            // and wraps at the end; e.g. with three values, index 2 becomes (2 + 1) % 3 = 0.
            var action = BlacklistConfig.ClientAction.Value;
            if (GUILayout.Button("非主机时：" + BlacklistConfig.Label(action), Ui.Button, GUILayout.Width(220)))
            {
                var vals = (ClientBlockAction[])Enum.GetValues(typeof(ClientBlockAction));
                var i = Array.IndexOf(vals, action);
                BlacklistConfig.ClientAction.Value = vals[(i + 1) % vals.Length];
            }
            ConfigToggle(BlacklistConfig.FallbackLocalBlock, "踢出被无视后本地屏蔽", 190);
            ConfigToggle(BlacklistConfig.LocalMute, "本地屏蔽时静音", 150);
            ConfigToggle(BlacklistConfig.LocalHide, "本地屏蔽时隐藏", 150);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("重载名单", Ui.Button, GUILayout.Width(90)))
            {
                // Reloads the personal list from disk and confirms with a toast; the list drawn
                // below picks up the reloaded entries on the next pass.
                BlacklistStore.Reload();
                _mgr.ShowToast("黑名单已重新加载");
            }
            if (GUILayout.Button("打开文件", Ui.Button, GUILayout.Width(90)))
            {
                // 最佳努力：用系统默认方式打开数据文件，失败只记录警告。
                try { Application.OpenURL("file:///" + BlacklistStore.FilePath.Replace('\\', '/')); }
                catch (Exception e) { Plugin.Log.LogWarning("打开黑名单文件失败: " + e); }
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Draws a toggle bound to a BepInEx bool entry and assigns the entry only when the user
        /// actually flipped it, instead of writing the same value back on every pass.
        /// </summary>
        private static void ConfigToggle(ConfigEntry<bool> entry, string label, float width)
        {
            var v = GUILayout.Toggle(entry.Value, label, Ui.Toggle, GUILayout.Width(width));
            if (v != entry.Value) entry.Value = v;
        }

        // --------------------------------------------------------- 当前大厅玩家

        private void DrawCurrentPlayers()
        {
            GUILayout.Label("当前大厅玩家", Ui.Header);
            // Outside a room there are no players to show, so the section prints a note and
            // returns before opening its scroll view, keeping Begin/End calls paired.
            if (!PhotonNetwork.InRoom)
            {
                GUILayout.Label("当前不在大厅中。", Ui.Small);
                return;
            }
            _playerScroll = GUILayout.BeginScrollView(_playerScroll, GUILayout.Height(210));
            // The local player is already excluded here; null and inactive entries are skipped per
            // row below.
            var others = PhotonNetwork.PlayerListOthers;
            if (others == null || others.Length == 0)
            {
                GUILayout.Label("大厅中只有你一个人。", Ui.Small);
            }
            else
            {
                foreach (var p in others)
                {
                    if (p == null || p.IsInactive) continue;
                    DrawPlayerRow(p);
                }
            }
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Draws one row per remote player: sanitized name, shortened ID, host marker, status, then
        /// the action buttons. The listed check uses the UserId and the raw NickName, and match
        /// receives the entry that the remove button deletes.
        /// </summary>
        private void DrawPlayerRow(Photon.Realtime.Player p)
        {
            var nick = SwAccess.SanitizeName(p.NickName);
            var uid = p.UserId ?? "";
            BlacklistEntry match = null;
            bool listed = BlacklistStore.IsListed(uid, p.NickName, out match);
            bool isMaster = PhotonNetwork.IsMasterClient;

            GUILayout.BeginHorizontal();
            GUILayout.Label(nick, Ui.Label, GUILayout.Width(110));
            // IDs longer than 21 characters are cut to their first 21 plus an ellipsis so they fit
            // the 160-pixel column; e.g. a 32-character ID shows 21 characters. An empty ID shows
            // a placeholder label instead.
            var idText = uid.Length > 21 ? uid.Substring(0, 21) + "…" : (uid.Length == 0 ? "(无ID)" : uid);
            GUILayout.Label(idText, Ui.Small, GUILayout.Width(160));
            // When the player is not host, an empty label of the same width keeps the later
            // columns lined up.
            if (p.IsMasterClient) GUILayout.Label("主机", Ui.Header, GUILayout.Width(40));
            else GUILayout.Label("", Ui.Small, GUILayout.Width(40));

            // 处置状态标记
            string status = null;
            // Status priority: a kick in progress wins over a local block, which wins over plain
            // listing. The content colour is saved first and restored after the label, so the tint
            // affects only that label.
            var prev = GUI.contentColor;
            if (_mgr.IsKicking(p.ActorNumber)) { status = "踢出中…"; GUI.contentColor = new Color(1f, 0.86f, 0.3f); }
            else if (_mgr.IsBlocking(p.ActorNumber)) { status = "已本地屏蔽"; GUI.contentColor = new Color(1f, 0.58f, 0.22f); }
            else if (listed) { status = "黑名单"; GUI.contentColor = new Color(1f, 0.36f, 0.36f); }
            GUILayout.Label(status ?? "", Ui.Small, GUILayout.Width(86));
            GUI.contentColor = prev;

            // 直接打开玩家资料页
            if (GUILayout.Button("资料", Ui.Button, GUILayout.Width(56)))
            {
                SwAccess.SetPanelOpen(true);
                SwAccess.OpenProfile(p.ActorNumber);
            }

            // The remove path deletes the matched entry and then has the manager forget this
            // actor's state. If match came back null, only ForgetActor runs.
            if (listed)
            {
                GUI.contentColor = new Color(1f, 0.6f, 0.6f);
                if (GUILayout.Button("移出黑名单", Ui.Button, GUILayout.Width(104)))
                {
                    if (match != null) BlacklistStore.Remove(match);
                    _mgr.ForgetActor(p.ActorNumber);
                    _mgr.ShowToast("已将 " + nick + " 移出黑名单");
                }
                GUI.contentColor = prev;
            }
            else
            {
                // Adds the player through the manager by actor number, with a fixed note recording
                // that the entry came from the panel.
                if (GUILayout.Button("加入黑名单", Ui.Button, GUILayout.Width(104)))
                    _mgr.AddCurrentPlayer(p.ActorNumber, "面板手动加入");
            }

            // 踢出：仅主机可用（服务器拒绝非主机踢人）
            GUI.enabled = isMaster && !p.IsMasterClient;
            // The kick button is greyed out unless the local client is master and the target is
            // not host.
            if (GUILayout.Button("踢出", Ui.Button, GUILayout.Width(56)))
                _mgr.ManualKick(p.ActorNumber);
            // Must be reset here, or the block button and every control after it in the window
            // would stay disabled.
            GUI.enabled = true;

            // Block is offered whether or not the local client is host; the manager decides what a
            // block does.
            if (GUILayout.Button("屏蔽", Ui.Button, GUILayout.Width(56)))
                _mgr.ManualBlock(p.ActorNumber);

            GUILayout.EndHorizontal();
        }

        // --------------------------------------------------------- 个人黑名单

        private void DrawBlacklist()
        {
            // Read once for the header and the empty check; the loop below re-reads the live
            // count.
            var count = BlacklistStore.Entries.Count;
            GUILayout.Label("个人黑名单（" + count + "）", Ui.Header);
            _listScroll = GUILayout.BeginScrollView(_listScroll, GUILayout.Height(220));
            if (count == 0)
            {
                GUILayout.Label("黑名单为空。在上方玩家列表点击“加入黑名单”，或在下方手动填写。", Ui.Small);
            }
            else
            {
                // Walks backwards so the newest entries appear first. It also keeps RemoveAt(i)
                // safe inside the loop: removal shifts only entries already drawn, so i - 1 still
                // points at the next unvisited entry.
                for (int i = BlacklistStore.Entries.Count - 1; i >= 0; i--)
                {
                    var e = BlacklistStore.Entries[i];
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(e.DisplayName, Ui.Label, GUILayout.Width(110));
                    GUILayout.Label(e.DisplayId, Ui.Small, GUILayout.Width(175));
                    GUILayout.Label(string.IsNullOrEmpty(e.note) ? "" : e.note, Ui.Small, GUILayout.Width(110));
                    GUILayout.Label(e.added, Ui.Small, GUILayout.Width(130));
                    // Copies the raw id rather than DisplayId, so the clipboard gets the stored
                    // identifier.
                    if (GUILayout.Button("复制ID", Ui.Button, GUILayout.Width(64)))
                    { GUIUtility.systemCopyBuffer = e.id; _mgr.ShowToast("已复制ID: " + e.DisplayName); }
                    // Builds an editable submission text from the id, display name and note, with
                    // a fill-in prompt when the note is empty. It is copied before the browser
                    // opens so the user can paste it into the form.
                    if (GUILayout.Button("投稿", Ui.Button, GUILayout.Width(56)))
                    {
                        // 把可编辑的投稿信息放进剪贴板，再用浏览器打开投稿页。
                        GUIUtility.systemCopyBuffer =
                            "被举报人 SteamID64: " + e.id + "\n"
                            + "名称: " + e.DisplayName + "\n"
                            + "理由: " + (string.IsNullOrEmpty(e.note) ? "（请补充）" : e.note) + "\n"
                            + "投稿人联系方式: （请填写，便于回访）";
                        Application.OpenURL("https://blacklist-admin.example/SummitWatchCN/admin.html#submit");
                        _mgr.ShowToast("已复制投稿信息，浏览器将打开发稿页");
                    }
                    // Red tint for the remove button only; afterwards the colour is reset to white
                    // rather than to a saved value.
                    GUI.contentColor = new Color(1f, 0.6f, 0.6f);
                    if (GUILayout.Button("移除", Ui.Button, GUILayout.Width(56)))
                    { BlacklistStore.RemoveAt(i); _mgr.ShowToast("已移除一条黑名单记录"); }
                    GUI.contentColor = Color.white;
                    GUILayout.EndHorizontal();
                }
            }
            GUILayout.EndScrollView();
        }

        // --------------------------------------------------------- 网络黑名单

        private void DrawNetwork()
        {
            // The local UserId is read only while in a room with a local player; otherwise
            // IsLocalAdmin receives an empty string.
            var localUserId = (PhotonNetwork.InRoom && PhotonNetwork.LocalPlayer != null) ? PhotonNetwork.LocalPlayer.UserId ?? "" : "";
            bool isAdmin = NetworkBlacklist.IsLocalAdmin(localUserId);

            GUILayout.BeginHorizontal();
            ConfigToggle(BlacklistConfig.EnableNetwork, "启用网络黑名单", 150);
            string status;
            // Status is chosen in order: disabled, not ready yet, offline with the cached count
            // and last refresh time, failed with no entries, otherwise synced. So an error with
            // cached entries still shows as synced.
            if (!BlacklistConfig.EnableNetwork.Value) status = "（已关闭，仅使用个人名单）";
            else if (!NetworkBlacklist.Ready) status = "（同步中…）";
            else if (NetworkBlacklist.Offline) status = "（离线·已缓存 " + NetworkBlacklist.Entries.Count + " 条 · " + NetworkBlacklist.LastRefresh.ToString("HH:mm") + "）";
            else if (!string.IsNullOrEmpty(NetworkBlacklist.LastError) && NetworkBlacklist.Entries.Count == 0) status = "（同步失败：" + NetworkBlacklist.LastError + "）";
            else status = "（已同步 " + NetworkBlacklist.Entries.Count + " 条 · " + NetworkBlacklist.LastRefresh.ToString("HH:mm") + "）";
            GUILayout.Label(status, Ui.Small);
            if (isAdmin)
            {
                GUI.contentColor = new Color(0.5f, 1f, 0.6f);
                GUILayout.Label("【你是网络名单管理员】", Ui.Header);
                GUI.contentColor = Color.white;
            }
            GUILayout.FlexibleSpace();
            // RefreshAsync is started without waiting; its outcome shows up later through
            // LastResult, which the check below turns into a toast.
            if (GUILayout.Button("立即同步", Ui.Button, GUILayout.Width(90)))
            { NetworkBlacklist.RefreshAsync(); _mgr.ShowToast("正在同步网络黑名单…"); }
            GUILayout.EndHorizontal();

            // 前一帧的结果变化则弹一次提示
            if (!string.IsNullOrEmpty(NetworkBlacklist.LastResult) && NetworkBlacklist.LastResult != _lastToastResult)
            {
                // The result is stored before it is shown, so each new string toasts exactly once;
                // a later refresh that produces the identical string does not toast again.
                _lastToastResult = NetworkBlacklist.LastResult;
                _mgr.ShowToast(NetworkBlacklist.LastResult);
            }

            // When IsEnabled is false the list view is skipped, but the toggle, status, admin
            // marker and sync button above have already been drawn.
            if (!NetworkBlacklist.IsEnabled) return;

            GUILayout.Label("网络黑名单（只读同步；以 SteamID 为主、名称为辅）", Ui.Small);
            _netScroll = GUILayout.BeginScrollView(_netScroll, GUILayout.Height(120));
            if (NetworkBlacklist.Entries.Count == 0)
            {
                GUILayout.Label("网络名单为空。", Ui.Small);
            }
            else
            {
                foreach (var e in NetworkBlacklist.Entries)
                {
                    // Pardoned entries stay in the list and get an extra tinted label; the colour
                    // is reset to white right after.
                    bool pardoned = NetworkBlacklist.IsPardoned(e.id);
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(e.id, Ui.Small, GUILayout.Width(220));
                    GUILayout.Label(string.IsNullOrEmpty(e.name) ? "(无名称)" : e.name, Ui.Label, GUILayout.Width(140));
                    if (pardoned)
                    {
                        GUI.contentColor = new Color(1f, 0.85f, 0.4f);
                        GUILayout.Label("限时赦免观察中", Ui.Small, GUILayout.Width(120));
                        GUI.contentColor = Color.white;
                    }
                    GUILayout.Label(string.IsNullOrEmpty(e.reason) ? "" : e.reason, Ui.Small);
                    GUILayout.EndHorizontal();
                }
            }
            GUILayout.EndScrollView();
        }

        // --------------------------------------------------------- 手动添加

        private void DrawManualAdd()
        {
            // Manual entry form. The three text fields keep their contents in fields across frames
            // until a successful add clears them.
            GUILayout.Label("手动添加（ID 与名称至少填一个；优先使用 ID，名称仅在无 ID 时用于匹配）", Ui.Small);
            GUILayout.BeginHorizontal();
            GUILayout.Label("名称:", Ui.Label, GUILayout.Width(44));
            _newName = GUILayout.TextField(_newName, Ui.TextField, GUILayout.Width(120));
            GUILayout.Label("SteamID/平台ID:", Ui.Label, GUILayout.Width(124));
            _newId = GUILayout.TextField(_newId, Ui.TextField, GUILayout.Width(170));
            GUILayout.Label("备注:", Ui.Label, GUILayout.Width(40));
            _newNote = GUILayout.TextField(_newNote, Ui.TextField, GUILayout.Width(120));
            // The add button is enabled only when the name or the ID has non-blank text;
            // GUI.enabled is reset to true at the end of the method.
            GUI.enabled = _newName.Trim().Length > 0 || _newId.Trim().Length > 0;
            if (GUILayout.Button("添加", Ui.Button, GUILayout.Width(70)))
            {
                // SteamID64 校验：必须是 17 位纯数字，否则 ID 匹配会失效
                var idCheck = _newId.Trim();
                // A non-empty ID must be exactly 17 ASCII digits; e.g. a 16-digit ID, or one
                // containing a letter, is rejected with a toast and nothing is added. An empty ID
                // skips the check, so entries with only a name are allowed.
                bool idOk = true;
                if (idCheck.Length > 0)
                {
                    bool allDigits = true;
                    foreach (var c in idCheck) { if (c < '0' || c > '9') { allDigits = false; break; } }
                    if (!allDigits || idCheck.Length != 17)
                    {
                        _mgr.ShowToast("SteamID64 应为 17 位纯数字，请检查");
                        idOk = false;
                    }
                }
                if (idOk)
                {
                    // Add receives the untrimmed fields. The toast names the trimmed name, or the
                    // trimmed ID when the name is blank, and says added or updated depending on
                    // Add's result. The fields are cleared only after validation passes, so a
                    // rejected ID stays in place for editing.
                    bool added = BlacklistStore.Add(_newId, _newName, _newNote, out _);
                    _mgr.ShowToast((added ? "已添加黑名单: " : "已更新黑名单条目: ") + (string.IsNullOrEmpty(_newName.Trim()) ? _newId.Trim() : _newName.Trim()));
                    _newName = ""; _newId = ""; _newNote = "";
                }
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
        }

    }
}
