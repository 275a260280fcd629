/*
 * Serializable record of one blacklisted player, with id, name, note and timestamp all kept as
 * non-null strings that the store writes to and reads back from JSON.
 */
using System;

namespace SummitWatchCN.Blacklist
{
    /// <summary>单条黑名单记录。</summary>
    [Serializable]
    public sealed class BlacklistEntry
    {
        /// <summary>玩家的平台唯一ID。</summary>
        public string id = "";
        /// <summary>记录时的玩家昵称（仅用于显示与按名称匹配）。</summary>
        public string name = "";
        public string note = "";
        /// <summary>记录时间（本地时间字符串）。</summary>
        public string added = "";

        /// <summary>
        /// Used by the JSON parser, which then fills in the fields one key at a time.
        /// </summary>
        public BlacklistEntry() { }
        /// <summary>
        /// Null arguments become empty strings, so later comparisons and escaping never see null.
        /// The timestamp uses local time at creation.
        /// </summary>
        public BlacklistEntry(string id, string name, string note)
        {
            this.id = id ?? "";
            this.name = name ?? "";
            this.note = note ?? "";
            this.added = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// Both fallbacks are for display only; matching always uses the raw fields.
        /// </summary>
        public string DisplayName => string.IsNullOrEmpty(name) ? "(未记录名称)" : name;
        public string DisplayId => string.IsNullOrEmpty(id) ? "(仅按名称匹配)" : id;
    }
}
