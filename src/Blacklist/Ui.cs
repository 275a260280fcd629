/*
 * Builds a shared set of IMGUI styles on first use, with dark panel, button and toast backgrounds
 * made from one-pixel textures. A CJK font is applied to all of them when one is available, and
 * the file also declares the ClientBlockAction choices.
 */
using UnityEngine;

namespace SummitWatchCN.Blacklist
{
    internal static class Ui
    {
        public static GUIStyle Window, Label, Small, Header, Button, Toggle, TextField, Toast;

        private static Texture2D _white;

        /// <summary>
        /// Runs only once, guarded by Window. It copies from GUI.skin, so it must be called during
        /// an OnGUI pass. If FontHelper.Cjk is null on that first call, the default fonts remain
        /// permanently, because later calls return early.
        /// </summary>
        public static void Ensure()
        {
            if (Window != null) return;
            var panel = Tex(new Color(0.06f, 0.07f, 0.10f, 0.97f));
            Window = new GUIStyle(GUI.skin.window)
            {
                fontSize = 16, fontStyle = FontStyle.Bold,
                padding = new RectOffset(12, 12, 30, 10)
            };
            Window.normal.background = panel; Window.onNormal.background = panel;
            Window.normal.textColor = Color.white; Window.onNormal.textColor = Color.white;

            Label = new GUIStyle(GUI.skin.label) { fontSize = 14, richText = false };
            Label.normal.textColor = new Color(0.96f, 0.96f, 0.96f);
            // Copies Label, so it keeps size 14 and the light text color.
            Header = new GUIStyle(Label) { fontStyle = FontStyle.Bold };
            Small = new GUIStyle(GUI.skin.label) { fontSize = 12, wordWrap = true, richText = false,
                clipping = TextClipping.Clip };
            Small.normal.textColor = new Color(0.78f, 0.82f, 0.9f);

            Button = new GUIStyle(GUI.skin.button) { fontSize = 13 };
            Button.normal.background = Tex(new Color(0.20f, 0.25f, 0.34f));
            Button.hover.background = Tex(new Color(0.30f, 0.37f, 0.50f));
            Button.active.background = Tex(new Color(0.14f, 0.18f, 0.25f));
            Button.normal.textColor = Color.white; Button.hover.textColor = Color.white; Button.active.textColor = Color.white;

            Toggle = new GUIStyle(GUI.skin.toggle) { fontSize = 13 };
            Toggle.normal.textColor = Color.white; Toggle.onNormal.textColor = Color.white;

            TextField = new GUIStyle(GUI.skin.textField) { fontSize = 13 };

            Toast = new GUIStyle(GUI.skin.box)
            {
                fontSize = 14, fontStyle = FontStyle.Bold,
                alignment = TextAnchor.UpperLeft, wordWrap = true,
                padding = new RectOffset(12, 12, 8, 8)
            };
            Toast.normal.background = Tex(new Color(0.12f, 0.07f, 0.06f, 0.96f));
            Toast.normal.textColor = new Color(1f, 0.72f, 0.5f);

            // 套用 CJK 字体，保证中文不乱码
            var f = FontHelper.Cjk;
            if (f != null)
            {
                Window.font = f; Label.font = f; Header.font = f; Small.font = f;
                Button.font = f; Toggle.font = f; TextField.font = f; Toast.font = f;
            }
        }

        /// <summary>
        /// Created on first read and reused afterwards.
        /// </summary>
        public static Texture2D White
        {
            get { if (_white == null) _white = Tex(Color.white); return _white; }
        }

        /// <summary>
        /// Each call creates a new 1x1 texture. HideAndDontSave keeps it out of the hierarchy and
        /// stops it from being unloaded when scenes change.
        /// </summary>
        private static Texture2D Tex(Color c)
        {
            var t = new Texture2D(1, 1); t.hideFlags = HideFlags.HideAndDontSave;
            t.SetPixel(0, 0, c); t.Apply(); return t;
        }
    }

    public enum ClientBlockAction
    {
        LocalBlock,
        LeaveRoom,
        AskHost,
        LogOnly,
    }
}
