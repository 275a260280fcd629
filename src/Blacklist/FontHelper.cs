/*
 * Lazily creates one 14-point dynamic font from an ordered list of OS font names the first time
 * Cjk is read, and caches it. If creation throws, the current GUI skin's font is cached instead,
 * or null when there is no skin.
 */
using UnityEngine;

namespace SummitWatchCN.Blacklist
{
    /// <summary>
    /// 为黑名单面板提供中文 IMGUI 字体：运行期按名称加载一次 CJK 操作系统字体。
    /// </summary>
    internal static class FontHelper
    {
        private static Font _cjk;

        public static Font Cjk
        {
            get
            {
                // Checked on every read, so a null cached value leads to another creation attempt.
                if (_cjk == null)
                {
                    try
                    {
                        _cjk = Font.CreateDynamicFontFromOSFont(
                            new string[] { "Microsoft YaHei", "微软雅黑", "SimHei", "Arial Unicode MS", "Arial" },
                            14);
                    }
                    catch
                    {
                        // 最坏情况也退回游戏默认字体（不显示中文但不会崩）
                        _cjk = GUI.skin != null ? GUI.skin.font : null;
                    }
                }
                return _cjk;
            }
        }
    }
}
