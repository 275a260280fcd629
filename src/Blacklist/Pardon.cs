namespace SummitWatchCN.Blacklist
{
    /// <summary>
    /// 网络名单中的一条限时赦免记录（远端名单的 pardons 字段）。
    /// </summary>
    public sealed class Pardon
    {
        /// <summary>
        /// Fields are filled from the remote list's pardons data.
        /// </summary>
        public int strikes;
        public string id = "";
        /// <summary>
        /// Expiry of the pardon as text from the remote list.
        /// </summary>
        public string until = "";
    }
}
