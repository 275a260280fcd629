/*
 * Installs a Harmony postfix on the game's static PlayerHandler.Kick(int), and after a kick may
 * add the kicked player to the personal list. Apply finds the type and the single-int overload by
 * reflection and logs, then returns, if either is missing or patching throws. AfterKick acts only
 * when the blacklist and auto-add-on-kick settings are on, the local client is master in a room,
 * and the actor can still be found there. A player who already matches an entry is not added
 * again.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace SummitWatchCN.Blacklist
{
    /// <summary>
    /// Harmony 后置补丁：游戏自带的 PlayerHandler.Kick 被调用（即你在峰会里点了“踢出”）后，
    /// 如果开启了“自动把被踢出者加入本地黑名单”，就顺手加进黑名单。
    /// 此补丁只用 Postfix 且不改写任何参数——原始踢人行为不变。
    /// </summary>
    internal static class KickPatch
    {
        public static void Apply(Harmony harmony)
        {
            try
            {
                var handlerType = AccessTools.TypeByName("PlayerHandler");
                if (handlerType == null) { Plugin.Log.LogWarning("KickPatch: 未找到 PlayerHandler，自动拉黑不生效。"); return; }
                MethodInfo target = null;
                // Scans public and non-public static methods and takes the first one named Kick
                // with exactly one int parameter, so any other Kick overloads are ignored.
                foreach (var m in handlerType.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (m.Name != "Kick") continue;
                    var ps = m.GetParameters();
                    if (ps.Length == 1 && ps[0].ParameterType == typeof(int)) { target = m; break; }
                }
                if (target == null) { Plugin.Log.LogWarning("KickPatch: 未找到 PlayerHandler.Kick(int)。"); return; }

                // Registered only as a postfix; the prefix, transpiler and finalizer slots are
                // null.
                harmony.Patch(target, null,
                    new HarmonyMethod(typeof(KickPatch), nameof(AfterKick)),
                    null, null);
                Plugin.Log.LogInfo("KickPatch 已安装：主机踢出玩家将自动加入本地黑名单。");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("KickPatch 安装失败: " + e);
            }
        }

        // ReSharper disable once UnusedMember.Local
        private static void AfterKick(int actorNumber)
        {
            try
            {
                if (!BlacklistConfig.Enabled.Value || !BlacklistConfig.AutoBlacklistOnHostKick.Value) return;
                if (!PhotonNetwork.IsMasterClient) return; // 只有主机踢出才代表“被屏蔽者”
                if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return;
                // This relies on the player still being in the room when the postfix runs; if they
                // are already gone, p is null and nothing is added.
                var p = PhotonNetwork.CurrentRoom.GetPlayer(actorNumber, false);
                if (p == null || p.IsLocal) return;
                var nick = p.NickName ?? "";
                var uid = p.UserId ?? "";
                // A player with neither ID nor name could never be matched later, so nothing is
                // stored.
                if (string.IsNullOrEmpty(uid) && string.IsNullOrEmpty(nick)) return;

                // 已经在名单里则不再重复添加
                if (BlacklistStore.IsListed(uid, nick, out _)) return;

                BlacklistStore.Add(uid, nick, "主机踢出自动拉黑", out _);
                Plugin.Log.LogInfo("[黑名单] 主机踢出 " + nick + "，已自动加入本地黑名单。");
                if (BlacklistManager.Instance != null)
                    BlacklistManager.Instance.ShowToast("已自动把被踢出玩家 " + nick + " 加入本地黑名单。");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("KickPatch.AfterKick: " + e.Message);
            }
        }
    }
}
