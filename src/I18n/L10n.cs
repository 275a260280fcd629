/*
 * Turns the fixed English text of the Summit Watch screens into Chinese: T tries the whole string
 * in Exact, then a leading label from Prefixes with the rest kept, and otherwise returns the input
 * unchanged, null and empty included.
 */
using System;
using System.Collections.Generic;

namespace SummitWatchCN.I18n
{
    /// <summary>
    /// Summit Watch 界面文本的中文对照表（面板、玩家资料、迷你悬浮窗、提示、弹窗）。
    /// 先按整句查找，其次按“标签: 值”的前缀替换标签；未收录的文本原样返回。
    /// </summary>
    internal static class L10n
    {
        /// <summary>
        /// Ordinal keys: only an exact match in case, spacing and punctuation hits, so "close"
        /// falls through and comes back in English.
        /// </summary>
        private static readonly Dictionary<string, string> Exact = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            // ---- 迷你悬浮窗 / 面板 ----
            { "Summit Watch", "峰会监视" },
            { "Host", "主机" },
            { "Guest", "玩家" },
            { "You", "你" },
            { "Players in room", "大厅玩家" },
            { "Not in a room", "当前不在大厅中" },
            { "Profile", "资料" },
            { "Request kick", "请求踢出" },
            { "Host runs Summit Watch", "主机已安装峰会监视" },
            { "Host does not run Summit Watch", "主机未安装峰会监视" },
            { "Close", "关闭" },
            // ---- 提示 / 弹窗 ----
            { "Tip: press F6 to show or hide the panel", "提示：按 F6 显示或隐藏面板" },
            { "Kick request sent to the host", "已向主机发送踢出请求" },
            // ---- 玩家资料 ----
            { "Player profile", "玩家资料" },
            { "Player left the room", "该玩家已离开大厅" },
            { "Steam ID: Unknown", "Steam ID：未知" },
            { "Role: Host", "身份：主机" },
            { "Role: Guest", "身份：玩家" },
        };

        // 标签在前、动态值在后的文本：只替换标签部分。
        private static readonly KeyValuePair<string, string>[] Prefixes =
        {
            new KeyValuePair<string, string>("Name: ", "名称："),
            new KeyValuePair<string, string>("Steam ID: ", "Steam ID："),
            new KeyValuePair<string, string>("Actor: ", "编号："),
        };

        public static string T(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            string zh;
            // Exact comes first, so "Steam ID: Unknown" gives "Steam ID：未知" rather than the prefix
            // result "Steam ID：Unknown".
            if (Exact.TryGetValue(text, out zh)) return zh;
            // For "Actor: 3" the 7-character label is cut off and "编号：3" is returned; the first
            // prefix that matches wins.
            foreach (var p in Prefixes)
                if (text.StartsWith(p.Key, StringComparison.Ordinal)) return p.Value + text.Substring(p.Key.Length);
            return text;
        }
    }
}
