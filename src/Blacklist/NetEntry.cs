/*
 * Plain data holder for one network-list record; every field starts as an empty string.
 */
namespace SummitWatchCN.Blacklist
{
    /// <summary>
    /// 网络黑名单中的一条记录：SteamID（id）、显示名称（name）、添加原因（reason）、添加时间（added）。
    /// </summary>
    public sealed class NetEntry
    {
        public string id = "";
        public string name = "";
        public string reason = "";
        public string added = "";
    }
}
