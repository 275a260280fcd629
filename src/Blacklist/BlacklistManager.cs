/*
 * Runs the blacklist once per second against the players in the current Photon room and reacts
 * when a listed or network-banned player appears. Per-player progress is kept in TargetState
 * records keyed by actor number, and these are cleared whenever the room changes or is left. When
 * a player is found, HandleSeen picks an action based on whether the local player is host: a host
 * kicks and retries through TickKicking, while a client blocks locally, leaves the room, asks the
 * host, or only shows a toast. Local blocking is applied again on every poll by TickBlocking. The
 * same component draws the management window and a short-lived toast in OnGUI, and schedules the
 * network list refresh.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace SummitWatchCN.Blacklist
{
    /// <summary>
    /// 每个目标的处理状态（按 actorNumber 存储）。
    /// </summary>
    internal sealed class TargetState
    {
        /// <summary>
        /// Refreshed from the Photon player on every poll, so it follows nickname changes.
        /// </summary>
        public string Name = "";
        public string UserId = "";
        /// <summary>本次会话已处理过（弹过一次提示 / 执行过一次动作）。</summary>
        public bool Handled;
        /// <summary>命中的黑名单条目。</summary>
        public BlacklistEntry Entry;
        /// <summary>主机正在踢出（重试中）。</summary>
        public bool Kicking;
        /// <summary>
        /// Counts kicks sent, including the first one from BeginHostKick.
        /// </summary>
        public int Kicks;
        /// <summary>
        /// In Time.unscaledTime seconds, so pausing or slowing game time does not stretch the retry
        /// interval.
        /// </summary>
        public float LastKickAt;
        /// <summary>本地屏蔽（静音 / 隐藏），逐帧持续生效。</summary>
        public bool Blocking;
        /// <summary>已向主机发过"请求踢出"（每人每次会话只发一次）。</summary>
        public bool AskedHost;
    }

    /// <summary>
    /// 黑名单附属模块的核心。
    /// </summary>
    public sealed class BlacklistManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; if a second component is created, it replaces the first.
        /// </summary>
        public static BlacklistManager Instance { get; private set; }
        public BlacklistWindow Window => _window;

        /// <summary>actorNumber → 状态。</summary>
        readonly Dictionary<int, TargetState> _states = new Dictionary<int, TargetState>();

        /// <summary>
        /// Only the latest toast is kept, so a new one replaces any message still being shown.
        /// </summary>
        string _toast = "";
        /// <summary>
        /// Starts at 0, so the first Update polls at once.
        /// </summary>
        float _nextPoll;
        /// <summary>
        /// Starts at 0, so the network list is requested on the first frame.
        /// </summary>
        float _nextNetRefresh;

        /// <summary>
        /// Double because it is compared with Time.unscaledTimeAsDouble.
        /// </summary>
        double _toastUntil;
        float _nextFontApply;
        /// <summary>
        /// These counters cap the logging at 20 GUI errors and 10 update errors, so a repeating
        /// exception does not flood the log.
        /// </summary>
        int _guiErrors, _updateErrors;

        /// <summary>
        /// Static because ApplyFonts is static; only the first 3 failures are logged.
        /// </summary>
        static int _fontErrors;

        void Awake()
        {
            Instance = this;
            _window = new BlacklistWindow(this);
        }

        BlacklistWindow _window;
        string _room;
        bool _leftThisRoom;

        /// <summary>
        /// An exception in one frame is logged and the next frame tries again, so one failure does
        /// not stop polling.
        /// </summary>
        void Update()
        {
            try { UpdateImpl(); }
            catch (Exception e) { if (_updateErrors++ < 10) Plugin.Log.LogError("黑名单管理器轮询异常: " + e); }
        }

        void UpdateImpl()
        {
            // 开关窗口（不依赖网络状态，保证断线/退出后也能打开）
            if (Input.GetKeyDown(BlacklistConfig.PanelKey.Value))
                _window.IsOpen = !_window.IsOpen;

            // Poll 内部已处理不在房间的情况。
            if (Time.unscaledTime >= _nextPoll)
            {
                // The next poll is scheduled before calling Poll, so an exception inside Poll
                // still leaves a one-second gap.
                _nextPoll = Time.unscaledTime + 1f;
                Poll();
            }

            if (_nextNetRefresh < Time.unscaledTime)
            {
                // For example, a setting of 10 schedules the next refresh 600 seconds later. The
                // refresh is started and not awaited here.
                int mins = Mathf.Max(1, BlacklistConfig.NetworkRefreshMinutes.Value);
                _nextNetRefresh = Time.unscaledTime + mins * 60f;
                NetworkBlacklist.RefreshAsync();
            }
        }

        /// <summary>
        /// The CJK font is put on each built-in GUI skin style so Chinese text renders. It returns
        /// early while the font or the skin is not yet available.
        /// </summary>
        static void ApplyFonts()
        {
            try
            {
                Font cjk = FontHelper.Cjk; if (cjk == null || GUI.skin == null) return;
                GUI.skin.font = cjk; GUI.skin.label.font = cjk; GUI.skin.button.font = cjk;
                GUI.skin.box.font = cjk; GUI.skin.window.font = cjk; GUI.skin.toggle.font = cjk;
                GUI.skin.textField.font = cjk; GUI.skin.textArea.font = cjk;
                SwAccess.ApplySummitWatchFonts(cjk);
            }
            catch (Exception e) { if (_fontErrors++ < 3) Plugin.Log.LogWarning("字体应用失败: " + e.GetType().Name + " " + e.Message); }
        }

        /// <summary>
        /// OnGUI can run several times per frame, so fonts are reapplied at most every 2 seconds
        /// rather than on every call.
        /// </summary>
        void OnGUI()
        {
            if (Time.unscaledTime >= _nextFontApply)
            {
                _nextFontApply = Time.unscaledTime + 2f;
                ApplyFonts();
            }
            try
            {
                _window.Draw();
                DrawToast();
            }
            catch (Exception e)
            {
                if (_guiErrors++ < 20) Plugin.Log.LogError("黑名单窗口绘制异常: " + e);
            }
        }

        /// <summary>
        /// With toasts turned off, the message is dropped and any toast already showing stays until
        /// it expires. Each toast lasts 6 seconds.
        /// </summary>
        public void ShowToast(string text)
        {
            if (!BlacklistConfig.ToastsEnabled.Value) return;
            _toast = text;
            _toastUntil = Time.unscaledTimeAsDouble + 6.0;
        }

        void DrawToast()
        {
            if (string.IsNullOrEmpty(_toast) || Time.unscaledTimeAsDouble > _toastUntil) return;
            Ui.Ensure();
            GUI.Box(new Rect(20f, 20f, 430f, 56f), "黑名单：\n" + _toast, Ui.Toast);
        }

        /// <summary>
        /// Clearing the states means every player is checked and handled again in the new room, and
        /// the leave-room guard is reset.
        /// </summary>
        void ResetRoom()
        {
            _states.Clear();
            _leftThisRoom = false;
        }

        /// <summary>
        /// Per poll, each remote active player gets a state record, is checked against both lists
        /// once, and then has kick retries and local blocks ticked. States of players who have gone
        /// are then dropped.
        /// </summary>
        void Poll()
        {
            // 不在房间（或房间未就绪）时：清空当前房间的状态。
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
            {
                // The states are reset only once, on the transition out of a room.
                if (_room != null)
                {
                    _room = null;
                    ResetRoom();
                }
                return;
            }

            var room = PhotonNetwork.CurrentRoom.Name;
            // Compared by room name, so moving to a room with a different name resets all
            // per-player state.
            if (room != _room)
            {
                _room = room;
                ResetRoom();
                SwAccess.EvidenceLine("[黑名单附属] 进入大厅 " + room);
            }

            // 收集本帧在场的玩家，用来清理已断开玩家的状态
            var present = new HashSet<int>();
            var list = PhotonNetwork.PlayerList;
            for (int i = 0; i < list.Length; i++)
            {
                var p = list[i];
                // The local player and inactive players are neither checked nor kept in present,
                // so any state they have is removed below.
                if (p == null || p.IsLocal || p.IsInactive) continue;
                present.Add(p.ActorNumber);
                TargetState st;
                if (!_states.TryGetValue(p.ActorNumber, out st))
                {
                    st = new TargetState();
                    _states[p.ActorNumber] = st;
                }
                st.Name = SwAccess.SanitizeName(p.NickName);
                st.UserId = p.UserId ?? "";
                bool listed = BlacklistStore.IsListed(p.UserId, p.NickName, out BlacklistEntry entry);
                bool netBanned = NetworkBlacklist.IsNetworkBanned(st.UserId);
                // Both lookups run on every poll, but the player is acted on only once. If only
                // the network list matches, entry is null and a placeholder is built from the live
                // name and id.
                if (!st.Handled && BlacklistConfig.Enabled.Value && (listed | netBanned))
                {
                    st.Handled = true;
                    st.Entry = entry;
                    if (st.Entry == null) st.Entry = new BlacklistEntry(st.UserId, st.Name, "网络黑名单");
                    HandleSeen(p, st);
                }
                // Runs whether or not the player was handled this poll, so retries and blocks
                // continue on later polls.
                TickKicking(p, st);
                TickBlocking(p, st);
            }

            // 清理已经离开大厅的玩家状态
            if (_states.Count != present.Count)
            {
                var stale = new List<int>();
                foreach (var key in _states.Keys)
                    if (!present.Contains(key)) stale.Add(key);
                // A player still being kicked is checked once more, so the kick's success is reported.
                foreach (var key in stale) { TickKicking(null, _states[key]); _states.Remove(key); }
            }
        }

        /// <summary>
        /// Logs the match and writes an evidence line, then acts once for this player. The host
        /// branch returns before any client action is considered.
        /// </summary>
        void HandleSeen(Player p, TargetState st)
        {
            string who = st.Name + "（ID: " + (string.IsNullOrEmpty(st.UserId) ? "未知" : st.UserId) + "）";
            string msg = "[黑名单附属] 发现黑名单玩家 " + who;
            if (!string.IsNullOrEmpty(st.Entry?.note)) msg += "，备注：" + st.Entry.note;
            Plugin.Log.LogInfo(msg);
            SwAccess.EvidenceLine(msg);

            bool iAmHost = PhotonNetwork.IsMasterClient;

            // 【主机】只有主机才有权限踢出。
            if (iAmHost && BlacklistConfig.HostAutoKick.Value && !p.IsMasterClient)
            {
                ShowToast("发现黑名单玩家 " + st.Name + "，正在踢出…");
                BeginHostKick(p, st, "进房自动踢出");
                return;
            }
            if (iAmHost)
            {
                ShowToast("发现黑名单玩家 " + st.Name + "（主机自动踢出已关闭，可在黑名单窗口手动踢出）");
                return;
            }

            // 【客户端（非主机）】按 ClientAction 处理。
            switch (BlacklistConfig.ClientAction.Value)
            {
                case ClientBlockAction.LocalBlock:
                    // Blocking stays set, so the mute and hide are applied again on every later
                    // poll.
                    st.Blocking = true;
                    TickBlocking(p, st, true);
                    ShowToast("发现黑名单玩家 " + st.Name + "，已在本地屏蔽");
                    SwAccess.EvidenceLine("[黑名单附属] 已在本地屏蔽 " + who);
                    return;
                case ClientBlockAction.LeaveRoom:
                    // One leave per room, even when several listed players are present.
                    if (!_leftThisRoom)
                    {
                        _leftThisRoom = true;
                        ShowToast("发现黑名单玩家 " + st.Name + "，正在离开大厅…");
                        SwAccess.EvidenceLine("[黑名单附属] 因黑名单玩家 " + who + " 离开大厅");
                        try { PhotonNetwork.LeaveRoom(true); }
                        catch (Exception e) { Plugin.Log.LogWarning("离开大厅失败: " + e); }
                    }
                    break;
                case ClientBlockAction.AskHost:
                    // If the host was already asked, this falls through to the break without a
                    // toast; if the host lacks the mod, it falls back to a local block.
                    if (SwAccess.HostHasMod)
                    {
                        if (!st.AskedHost)
                        {
                            st.AskedHost = true;
                            SwAccess.InvokeRequestKick(p.ActorNumber);
                            ShowToast("发现黑名单玩家 " + st.Name + "，已请求主机踢出");
                            SwAccess.EvidenceLine("[黑名单附属] 请求主机踢出 " + who);
                            return;
                        }
                    }
                    else
                    {
                        st.Blocking = true;
                        TickBlocking(p, st, true);
                        ShowToast("发现黑名单玩家 " + st.Name + "，主机未装 Summit Watch，已本地屏蔽");
                        SwAccess.EvidenceLine("[黑名单附属] 主机无 Summit Watch，本地屏蔽 " + who);
                        return;
                    }
                    break;
                default:
                    ShowToast("发现黑名单玩家 " + st.Name + "（当前为仅提示模式）");
                    break;
            }
        }

        // ---------------------------------------------------------------
        // 主机踢出
        // ---------------------------------------------------------------

        void BeginHostKick(Player p, TargetState st, string why)
        {
            // Kicks starts at 1 and the timestamp is taken here, so the first retry comes one full
            // interval later.
            st.Kicking = true;
            st.Kicks = 1;
            st.LastKickAt = Time.unscaledTime;
            GameKick.HostKick(p);
            string who = st.Name + "（ID: " + (string.IsNullOrEmpty(st.UserId) ? "未知" : st.UserId) + "）";
            SwAccess.EvidenceLine("[黑名单附属] 主机踢出 " + who + "，原因：" + why);
            Plugin.Log.LogInfo("已对黑名单玩家执行踢出: " + who);
        }

        /// <summary>
        /// With the default 3 s and 5 retries, kicks go out near 0, 3, 6, 9 and 12 s. At 15 s Kicks
        /// is 5, which is not below 5, so it gives up and may fall back to a local block. A null p,
        /// passed for a player who has left, counts as success.
        /// </summary>
        void TickKicking(Player p, TargetState st)
        {
            // If the local player stops being host during a kick, the retries stop being checked,
            // though Kicking stays set.
            if (!st.Kicking || !PhotonNetwork.IsMasterClient) return;

            // 判定：在大厅玩家列表里还能不能找到他（已不在列表中的玩家以 null 传入）
            if (p == null || !GameKick.StillInRoom(p.ActorNumber))
            {
                st.Kicking = false;
                ShowToast(st.Name + " 已被踢出大厅");
                SwAccess.EvidenceLine("[黑名单附属] " + st.Name + " 已离开大厅，踢出成功");
                return;
            }
            // Retry polls that fall inside the interval do nothing.
            if (Time.unscaledTime - st.LastKickAt < Mathf.Max(1f, BlacklistConfig.KickRetrySeconds.Value)) return;
            if (st.Kicks >= Mathf.Max(1, BlacklistConfig.KickMaxRetries.Value))
            {
                st.Kicking = false;
                string msg = st.Name + " 无视了踢出（疑似作弊菜单拦截）";
                if (BlacklistConfig.FallbackLocalBlock.Value)
                {
                    st.Blocking = true;
                    TickBlocking(p, st, true);
                    msg += "，已在本地屏蔽";
                }
                ShowToast(msg);
                SwAccess.EvidenceLine("[黑名单附属] " + msg);
                return;
            }
            st.Kicks++;
            st.LastKickAt = Time.unscaledTime;
            GameKick.HostKick(p);
            Plugin.Log.LogInfo("重试踢出 " + st.Name + "（第 " + st.Kicks + " 次）");
        }

        /// <summary>
        /// The mute and hide are applied on every call while Blocking is set; each is chosen by its
        /// own config switch.
        /// </summary>
        void TickBlocking(Player p, TargetState st, bool force = false)
        {
            if (!st.Blocking) return;
            // 静音/隐藏逐帧持续生效。
            if (BlacklistConfig.LocalMute.Value) GameKick.LocalMute(p);
            if (BlacklistConfig.LocalHide.Value) GameKick.LocalHide(p);
        }

        /// <summary>
        /// Dropping the state lets the next poll treat the actor as unhandled.
        /// </summary>
        public void ForgetActor(int actor) { _states.Remove(actor); }
        /// <summary>
        /// These queries return false for actors without a state record.
        /// </summary>
        public bool IsHandled(int actor) { TargetState st; return _states.TryGetValue(actor, out st) && st.Handled; }
        public bool IsBlocking(int actor) { TargetState st; return _states.TryGetValue(actor, out st) && st.Blocking; }
        public bool IsKicking(int actor) { TargetState st; return _states.TryGetValue(actor, out st) && st.Kicking; }

        // ================================================================
        //  按 actorNumber 操作（窗口在玩家列表里手动触发；状态按 actorNumber 存储）
        // ================================================================

        /// <summary>手动选择当前在场的玩家加入黑名单。</summary>
        public void AddCurrentPlayer(int actor, string note)
        {
            // Returns quietly when the actor is not in the current room.
            var p = PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.GetPlayer(actor) : null;
            if (p == null) return;
            string name = SwAccess.SanitizeName(p.NickName);
            bool added = BlacklistStore.Add(p.UserId, name, note, out BlacklistEntry entry);
            ShowToast((added ? "已加入黑名单: " : "已更新黑名单条目: ") + name);
            SwAccess.EvidenceLine("[黑名单附属] 手动" + (added ? "加入" : "更新") + " " + name + "（ID: " + (p.UserId ?? "未知") + "）");
            TargetState st;
            if (!_states.TryGetValue(actor, out st))
            {
                st = new TargetState { Name = name, UserId = p.UserId ?? "" };
                _states[actor] = st;
            }
            // A player already handled is not acted on again, even though the stored entry was
            // updated.
            if (!st.Handled && BlacklistConfig.Enabled.Value)
            {
                st.Handled = true;
                st.Entry = entry;
                HandleSeen(p, st);
            }
        }

        /// <summary>手动"踢出"（主机逐人处理：重试直到他真的离开，或本地屏蔽兜底）。</summary>
        public void ManualKick(int actor)
        {
            // The checks run in order: presence, then host rights, then refusing to kick the host.
            var p = PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.GetPlayer(actor) : null;
            if (p == null) { ShowToast("该玩家已不在大厅"); return; }
            if (!PhotonNetwork.IsMasterClient) { ShowToast("只有主机可以直接踢出玩家"); return; }
            if (p.IsMasterClient) { ShowToast("不能踢出主机"); return; }
            TargetState st;
            if (!_states.TryGetValue(actor, out st))
            {
                st = new TargetState { Name = SwAccess.SanitizeName(p.NickName), UserId = p.UserId ?? "" };
                _states[actor] = st;
            }
            // A manual kick restarts the retry cycle, and Kicks goes back to 1 even if an earlier
            // kick is still running.
            BeginHostKick(p, st, "黑名单窗口手动踢出");
            ShowToast("已踢出 " + st.Name);
        }

        /// <summary>手动"屏蔽"：本地静音 + 隐藏角色。</summary>
        public void ManualBlock(int actor)
        {
            // The block does not touch the saved blacklist; it lasts only while this actor's state
            // exists in the current room.
            var p = PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.GetPlayer(actor) : null;
            if (p == null) { ShowToast("该玩家已不在大厅"); return; }
            TargetState st;
            if (!_states.TryGetValue(actor, out st))
            {
                st = new TargetState { Name = SwAccess.SanitizeName(p.NickName), UserId = p.UserId ?? "" };
                _states[actor] = st;
            }
            st.Blocking = true;
            TickBlocking(p, st, true);
            ShowToast("已在本地屏蔽 " + st.Name);
            SwAccess.EvidenceLine("[黑名单附属] 手动本地屏蔽 " + st.Name);
        }
    }
}
