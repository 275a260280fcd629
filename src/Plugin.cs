using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using SummitWatchCN.Blacklist;
using SummitWatchCN.I18n;
using UnityEngine;
using BepInEx.Logging;

namespace SummitWatchCN
{
    /// <summary>
    /// Soft dependency lets this plugin load without SummitWatch; the translation patches then skip
    /// themselves after logging a warning.
    /// </summary>
    [BepInPlugin(GuidValue, PluginName, VersionValue)]
    [BepInDependency("summitwatch", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string GuidValue = "summitwatch.cn.blacklist";
        public const string PluginName = "SummitWatch 汉化与黑名单";
        public const string VersionValue = "1.1.0";

        internal static ManualLogSource Log;
        private Harmony _harmony;
        private BlacklistManager _manager;

        private void Awake()
        {
            Log = Logger;
            BlacklistConfig.Init(Config);
            BlacklistStore.Load();
            // Cache is loaded synchronously before the async refresh starts, so the blacklist has
            // entries even if the network call fails or is slow.
            NetworkBlacklist.PreloadCache();   // 先吃本地缓存，离线也能用
            NetworkBlacklist.RefreshAsync();

            _harmony = new Harmony(GuidValue);
            GuiTranslatePatches.Apply(_harmony);
            KickPatch.Apply(_harmony);

            var go = new GameObject("SummitWatchCN");
            // Hidden and not saved, and DontDestroyOnLoad keeps the manager alive across scene
            // loads.
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            _manager = go.AddComponent<BlacklistManager>();

            Log.LogInfo("SummitWatch 汉化与黑名单附属 v" + VersionValue + " 已加载。");
            Log.LogInfo("黑名单文件: " + BlacklistStore.FilePath);
        }

        private void OnDestroy()
        {
            // Save failures are swallowed so unpatching below still runs on shutdown.
            try { BlacklistStore.Save(); } catch { }
            if (_harmony != null) _harmony.UnpatchAll(_harmony.Id);
        }
    }
}
