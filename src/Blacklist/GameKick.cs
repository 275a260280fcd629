/*
 * Static helpers the blacklist code uses to act on a Photon player: a host kick through the game's
 * PlayerHandler followed by PhotonNetwork.CloseConnection, a local mute, a local hide, and a
 * room-membership check. Each wraps its game calls in try/catch and logs failures instead of
 * throwing. Mute and hide return whether they changed anything.
 */
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace SummitWatchCN.Blacklist
{
    /// <summary>
    /// 处置手段（均为游戏自身接口）：
    ///   ① 主机踢出 —— 调游戏自带的 PlayerHandler.Kick，再走 Photon 断开连接
    ///   ② 本地静音 —— character.data.isMuted = true
    ///   ③ 本地隐藏 —— 关闭该玩家的游戏对象
    /// </summary>
    internal static class GameKick
    {
        /// <summary>主机把玩家踢出当前房间（服务器仅允许 MasterClient 踢人）。</summary>
        public static void HostKick(Photon.Realtime.Player target)
        {
            // Skips null, the local player and the master client.
            if (target == null || target.IsLocal || target.IsMasterClient) return;
            // The two kick routes are tried independently: if Kick throws, the error is logged and
            // CloseConnection still runs.
            try { PlayerHandler.Kick(target.ActorNumber); }
            catch (System.Exception e) { Plugin.Log.LogWarning("PlayerHandler.Kick 失败: " + e.Message); }
            // 保险：直接走 Photon 踢人，确保离开
            try { PhotonNetwork.CloseConnection(target); }
            catch (System.Exception e) { Plugin.Log.LogWarning("PhotonNetwork.CloseConnection 失败: " + e.Message); }
        }

        /// <returns>true 表示本次确实做了静音</returns>
        public static bool LocalMute(Photon.Realtime.Player target)
        {
            try
            {
                var character = PlayerHandler.GetPlayerCharacter(target);
                // Returns true only when it set the flag. A missing or already muted character
                // returns false, so callers can tell a new action from a no-op.
                if (character != null && character.data != null && !character.data.isMuted)
                {
                    character.data.isMuted = true; // 仅修改本地状态
                    return true;
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("本地静音失败: " + e.Message); }
            return false;
        }

        /// <returns>true 表示本次确实做了隐藏</returns>
        public static bool LocalHide(Photon.Realtime.Player target)
        {
            try
            {
                var player = PlayerHandler.GetPlayer(target);
                // Same pattern as the mute: true only when an active object was switched off,
                // false if it was missing or already inactive.
                if (player != null && player.gameObject != null && player.gameObject.activeSelf)
                {
                    player.gameObject.SetActive(false); // 仅在本地隐藏该玩家对象
                    return true;
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("本地隐藏失败: " + e.Message); }
            return false;
        }

        /// <summary>判断该玩家是否仍在房间内（最近是否被踢走）。</summary>
        public static bool StillInRoom(int actor)
        {
            try
            {
                // The false argument turns off Photon's fallback to the master client for actor 0,
                // so only an exact actor match counts as still present.
                return PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null
                       && PhotonNetwork.CurrentRoom.GetPlayer(actor, false) != null;
            }
            catch { return false; }
        }
    }
}
