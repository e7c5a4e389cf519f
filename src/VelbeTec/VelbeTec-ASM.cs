using System;
using System.Collections.Generic;
using BepInEx.Logging;
using CellMenu;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;
#nullable disable
namespace VelbeTec {

    /// The settings' "MELRAVEL'S MODS" tab: a new tab made after the game's "GAMEPAD MAPPING" tab, found as the
    /// game's last-added settings window and the menu item that was added with it, then named and tinted.
    internal static class ModsTab
    {
        public const string Name = "MELRAVEL'S MODS";
        /// The mods' id for the settings tab.
        public const eSettingsSubMenuId Id = (eSettingsSubMenuId)98000;

        /// <summary>
        /// The channels are bytes scaled to 0..1, e.g. 0xA8 / 255 ≈ 0.659.
        /// </summary>
        static readonly Color Frame = new(0xA8 / 255f, 0x15 / 255f, 0x2B / 255f);
        static readonly Color Text = new(0xD2 / 255f, 0x1A / 255f, 0x36 / 255f);
        const string Marker = "VelbeTecTab";
        const uint GameText = 68;
        static readonly ManualLogSource L = Logger.CreateLogSource(typeof(ModsTab).Assembly.GetName().Name + " settings tab");

        static CM_PageSettings _page;
        static int _errors;

        static void Make(CM_PageSettings page)
        {
            _page = page;
            // Once the page holds a marked window the tab already exists, so a repeated call never
            // adds a second one.
            if (Window() != null) { return; }
            var before = new HashSet<IntPtr>(); // the game's own items, so the tab's own isn't picked
            foreach (var i in page.GetComponentsInChildren<CM_Item>(true)) { before.Add(i.Pointer); }
            page.CreateSubmenu(GameText, Id, new Il2CppSystem.Collections.Generic.List<iSettingsFieldData>(),
                revertContent: true, wantsToBeCloseByCancel: false);
            // the tab window is the last one added
            var windows = page.m_allSettingsWindows;
            var window = windows != null && windows.Count > 0 ? windows[windows.Count - 1] : null;
            CM_Item item = null;
            foreach (var i in page.GetComponentsInChildren<CM_Item>(true))
            {
                // Items found before the tab was made, the scroll windows (which are CM_Items too)
                // and anything inside the new window are skipped, so the first one left is taken
                // as the tab's button.
                if (before.Contains(i.Pointer)) { continue; }
                if (i.TryCast<CM_ScrollWindow>() != null) { continue; }
                if (window != null && i.transform.IsChildOf(window.transform)) { continue; }
                item = i;
                break;
            }
            if (window == null || item == null)
            {
                L.LogError($"{Name}: the game's new tab not found (window {window != null}, button {item != null})");
                return;
            }
            // Both objects get the same marker name, which is how Window() and Named() find them
            // again later.
            window.gameObject.name = Marker;
            item.gameObject.name = Marker;
            Named();
            Tint(item);
            L.LogInfo($"{Name}: the tab made in the settings after GAMEPAD MAPPING");
        }

        /// The tab's settings window, or null.
        static CM_ScrollWindow Window()
        {
            // A page whose managed wrapper was collected counts as having no tab.
            var windows = _page != null && !_page.WasCollected ? _page.m_allSettingsWindows : null;
            if (windows == null) { return null; }
            for (int i = 0; i < windows.Count; i++) { if (windows[i] != null && windows[i].gameObject.name == Marker) { return windows[i]; } }
            return null;
        }

        /// The tab's menu item gets the mods' crimson: its texts, its sprites and the colours it switches
        /// between when hovered or not.
        public static void Tint(CM_Item tab)
        {
            if (tab == null) { return; }
            // Errors from all three handlers share one counter, so at most five are logged in
            // total.
            try
            {
                foreach (var txt in tab.GetComponentsInChildren<TextMeshPro>(true)) { txt.color = As(Text, txt.color); }
                foreach (var sr in tab.GetComponentsInChildren<SpriteRenderer>(true)) { sr.color = As(Frame, sr.color); }
                if (tab.m_hoverSprite != null) { tab.m_hoverSprite.color = As(Frame, tab.m_hoverSprite.color); }
                tab.m_spriteColorOrg = As(Frame, tab.m_spriteColorOrg);
                tab.m_spriteColorOut = As(Frame, tab.m_spriteColorOut);
                tab.m_spriteColorOver = As(Frame, tab.m_spriteColorOver);
                tab.m_customSpriteDefaultColor = As(Frame, tab.m_customSpriteDefaultColor);
                tab.m_customSpriteHoverColor = As(Frame, tab.m_customSpriteHoverColor);
                Each(tab.m_textColorOrg);
                Each(tab.m_textColorOut);
                Each(tab.m_textColorOver);
            }
            catch (Exception e) { if (_errors++ < 5) { L.LogError($"{Name}: a tab not tinted: {e.Message}"); } }
        }

        /// <summary>
        /// Keeps the old alpha, so an item that is faded or hidden stays that way and only changes
        /// hue.
        /// </summary>
        static Color As(Color tint, Color was) => new(tint.r, tint.g, tint.b, was.a);
        static void Each(Il2CppStructArray<Color> colours)
        {
            if (colours == null) { return; }
            for (int i = 0; i < colours.Length; i++) { colours[i] = As(Text, colours[i]); }
        }

        /// The tab's window and its menu item both show the tab's name.
        static void Named()
        {
            var window = Window();
            if (window == null) { return; }
            window.SetText(Name);
            foreach (var item in _page.GetComponentsInChildren<CM_Item>(true))
            {
                // The window carries the marker too and is also a CM_Item, so the cast check
                // leaves only the button.
                if (item.gameObject.name == Marker && item.TryCast<CM_ScrollWindow>() == null) { item.SetText(Name); return; }
            }
        }

        /// After the game has built its gamepad mapping tab.
        [HarmonyPatch(typeof(CM_PageSettings), "CreateKeyMappingSubMenu")]
        static class AfterGamepad
        {
            /// <summary>
            /// Runs after other postfixes on this method, so any items they add are already in the
            /// "before" set and are not taken for the tab.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static void Postfix(CM_PageSettings __instance, eSettingsSubMenuId subMenuId)
            {
                // The tab is made only once, after the gamepad mapping submenu, not after the
                // other submenus this method builds.
                if (subMenuId != eSettingsSubMenuId.SettingsMenu_GamePadMapping) { return; }
                try { Make(__instance); }
                catch (Exception e) { if (_errors++ < 5) { L.LogError($"{Name}: the tab not made: {e}"); } }
            }

        }

        /// The game re-applies its texts on every language apply; the name goes back.
        [HarmonyPatch(typeof(Localization.Text), "UpdateAllTexts")]
        static class Texts
        {
            static void Postfix()
            {
                // Named() does nothing until the tab exists, so language applies before that are
                // harmless.
                try { Named(); }
                catch (Exception e) { if (_errors++ < 5) { L.LogError($"{Name}: the tab's name: {e.Message}"); } }
            }

        }

        public static class Order
        {
            public const int CouchCoop = 800;
            public const int PadAssist = 700;
            public const int Map3D = 600;
            public const int LogTracker = 500;
            public const int Boosters = 400;
        }
    }
}

namespace Boosters {

    internal static class Art {
        /// Whether a Unity object is gone (its handle is, or its managed wrapper was collected).
        static bool Gone(UnityEngine.Object o) => o == null || o.WasCollected;
        /// A fresh `Sprites/Default` material for the page's sprites, or null when the shader isn't found.
        static Material _material; static bool _warned;
        public static Material Material {
            get {
                if (!Gone(_material)) { return _material; }
                var shader = Shader.Find("Sprites/Default");
                if (shader == null) {
                    // Warns only once, but Shader.Find is tried again on every get while the
                    // shader is missing.
                    if (!_warned) { Plugin.L.LogWarning("organizer: Unity's sprite shader not found; the page's sheets use the game's sprite material"); }
                    _warned = true;
                    return null;
                }
                _material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, name = "Boosters sprites" };
                return _material;
            }
        }

        // Textures
        static Texture2D _sheetTex, _dotTex, _starTex, _ringTex, _discTex, _infoTex;
        static Sprite _sheet, _dot, _star, _ring, _disc, _info;

        /// The page's sheet: a white rounded rectangle (radius 10, nine-sliced so the corners stay that).
        public static Sprite Sheet() {
            // A new texture drops the old sprite, so the sprite is rebuilt on the new texture.
            if (Gone(_sheetTex)) { _sheetTex = Texture(32, 32, RoundRect, "sheet"); _sheet = null; }
            // At 3 px per unit the sheet is about 10.7 units wide. The 12 px borders cover the 10
            // px corner and the edge's ramp, so only the middle 8 px stretch.
            if (Gone(_sheet))    { _sheet = Make(_sheetTex, 3, new Vector4(12, 12, 12, 12)); }
            return _sheet;
        }
        /// A solid square.
        public static Sprite Dot() {
            // 4 px at 4 px per unit, so the dot is one unit square, as the 64 px stars at 64 px
            // per unit are.
            if (Gone(_dotTex)) { _dotTex = Texture(4, 4, (_, _) => 1, "dot"); _dot = null; }
            if (Gone(_dot))    { _dot = Make(_dotTex, 4, Vector4.zero); }
            return _dot;
        }
        /// A 5-pointed star: filled, or just its outline.
        public static Sprite Star(bool filled) {
            if (filled) { if (Gone(_starTex)) { _starTex = Texture(64, 64, (x, y) => StarAt(x, y, false), "star"); _star = null; } if (Gone(_star)) { _star = Make(_starTex, 64, Vector4.zero); } return _star; }
            if (Gone(_ringTex)) { _ringTex = Texture(64, 64, (x, y) => StarAt(x, y, true), "star outline"); _ring = null; }
            if (Gone(_ring)) { _ring = Make(_ringTex, 64, Vector4.zero); }
            return _ring;
        }
        /// A filled circle, one unit across like the stars.
        public static Sprite Disc() {
            if (Gone(_discTex)) { _discTex = Texture(64, 64, (x, y) => Math.Clamp(30 - (float)Math.Sqrt((x + .5f - 32) * (x + .5f - 32) + (y + .5f - 32) * (y + .5f - 32)) + .5f, 0, 1), "disc"); _disc = null; }
            if (Gone(_disc)) { _disc = Make(_discTex, 64, Vector4.zero); }
            return _disc;
        }
        /// A small letter i (a dot over a stem), to lay on the disc.
        public static Sprite InfoMark() {
            if (Gone(_infoTex)) { _infoTex = Texture(64, 64, (x, y) => x >= 28 && x < 36 && (y >= 12 && y < 38 || y >= 44 && y < 52) ? 1 : 0, "info mark"); _info = null; }
            if (Gone(_info)) { _info = Make(_infoTex, 64, Vector4.zero); }
            return _info;
        }

        /// A copy of `template`'s text in `parent`, without its children and without any behaviour but the
        /// text itself, emptied and white.
        public static TextMeshPro Text(TextMeshPro template, Transform parent, string name, int layer,
                                       int sortingLayer, int order) {
            var t = UnityEngine.Object.Instantiate(template.gameObject, parent);
            t.name = name; t.layer = layer; t.SetActive(true);
            for (int i = t.transform.childCount - 1; i >= 0; i--) { UnityEngine.Object.Destroy(t.transform.GetChild(i).gameObject); }
            // Destroy takes effect at the end of the frame. Every MonoBehaviour but the
            // TextMeshPro goes, so the copy runs nothing of the template's.
            foreach (var mb in t.GetComponents<MonoBehaviour>()) {
                if (mb != null && mb.TryCast<TextMeshPro>() == null) { UnityEngine.Object.Destroy(mb); }
            }
            var text = t.GetComponent<TextMeshPro>();
            text.richText = true; text.color = Color.white; text.text = "";
            if (t.GetComponent<MeshRenderer>() is { } r) {
                r.sortingLayerID = sortingLayer; r.sortingOrder = order;
            }
            return text;
        }

        /// A sprite renderer on a new child of `parent`, on the page's own material when there is one.
        public static SpriteRenderer Renderer(Transform parent, string name, Sprite sprite, Color color,
                                              int layer, int sortingLayer, int order) {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            // With no material found, the renderer keeps Unity's default sprite material.
            if (Material is { } m) { sr.sharedMaterial = m; }
            sr.color = color;
            sr.sortingLayerID = sortingLayer; sr.sortingOrder = order;
            return sr;
        }
        /// A colour from a #rrggbb string (alpha default 1).
        public static Color Hex(string hex, float a = 1) {
            // Not hex digits throw a FormatException. For example, "#ff8000" gives r 1, g 128/255
            // ≈ 0.502 and b 0.
            var v = Convert.ToUInt32(hex.TrimStart('#'), 16);
            return new Color(((v >> 16) & 255) / 255f, ((v >> 8) & 255) / 255f, (v & 255) / 255f, a);
        }

        /// Puts `root` and all its children on `layer`.
        public static void Layer(GameObject root, int layer) {
            if (root == null) { return; }
            foreach (var t in root.GetComponentsInChildren<Transform>(true)) { t.gameObject.layer = layer; }
        }

        /// A white texture whose alpha at each pixel is `alpha(x, y)`.
        static Texture2D Texture(int w, int h, Func<int, int, float> alpha, string name) {
            byte[] px = new byte[w * h * 4];
            for (int y = 0; y < h; y++) { for (int x = 0; x < w; x++) {
                // RGBA32 bytes run r, g, b, a. Row 0 is the texture's bottom row.
                int at = (y * w + x) * 4;
                px[at] = px[at + 1] = px[at + 2] = 255;
                px[at + 3] = (byte)Math.Round(Math.Clamp(alpha(x, y), 0f, 1f) * 255f);
            } }
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "Boosters " + name, hideFlags = HideFlags.HideAndDontSave };
            t.filterMode = FilterMode.Bilinear; t.wrapMode = TextureWrapMode.Clamp;
            // No mipmaps, and the texture is made unreadable, so its pixels can't be read or
            // changed after this.
            t.LoadRawTextureData(px); t.Apply(false, true);
            return t;
        }
        static Sprite Make(Texture2D t, float ppu, Vector4 border) {
            // Nine-slice borders need a FullRect mesh. The pivot is the centre.
            var s = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), ppu, 0, SpriteMeshType.FullRect, border);
            s.hideFlags = HideFlags.HideAndDontSave; return s;
        }

        /// The rounded rectangle's coverage at a pixel, with an anti-aliased edge.
        static float RoundRect(int x, int y) {
            float u = x + .5f, v = y + .5f;
            float dx = Math.Max(Math.Max(10 - u, u - 22), 0), dy = Math.Max(Math.Max(10 - v, v - 22), 0); // the box's 32 px, the radius's 10 px
            // The alpha ramps over about one pixel at the radius. Pixel (0,16) is at distance 9.5
            // and gives 1. Corner pixel (0,0) is at distance 13.4 and gives 0.
            return Math.Clamp(10 - (float)Math.Sqrt(dx * dx + dy * dy) + .5f, 0, 1);
        }
        /// The star's coverage at a pixel (4x4 samples), filled or only its outline's band.
        static float StarAt(int x, int y, bool outline) {
            int hit = 0;
            for (int sy = 0; sy < 4; sy++) { for (int sx = 0; sx < 4; sx++) {
                // Each of the 16 samples maps into star space, from -0.5 to 0.5 across the
                // texture.
                float u = (x + (sx + .5f) / 4) / 64 - .5f, v = (y + (sy + .5f) / 4) / 64 - .5f;
                // The outline keeps the inside points within 0.075 of an edge, about 4.8 px of the
                // 64.
                if (InStar(u, v)) { if (!outline || EdgeDistance(u, v) < 0.075f) { hit++; } }
            } }
            return hit / 16f;
        }
        static readonly float[] Px = new float[10], Py = new float[10];
        static void Points() { // the 5-pointed star's outer and inner vertices, point up
            if (_points) { return; } _points = true;
            // Outer radius 0.48, inner 0.20. The lowering by 0.025 puts the top at 0.455 and the
            // lower points near -0.413.
            for (int i = 0; i < 10; i++) { double a = Math.PI / 2 + i * Math.PI / 5, r = i % 2 == 0 ? 0.48 : 0.20; Px[i] = (float)(Math.Cos(a) * r); Py[i] = (float)(Math.Sin(a) * r - 0.025); }
        }
        static bool _points;
        /// Whether a point is inside the star (even-odd rule).
        static bool InStar(float u, float v) {
            Points();
            bool inside = false;
            // j trails i, so the closing edge from vertex 9 to vertex 0 is tested too. The
            // division is only reached when the edge's ends straddle v, so Py[j] - Py[i] is never
            // zero.
            for (int i = 0, j = 9; i < 10; j = i++) {
                if ((Py[i] > v) != (Py[j] > v) && u < (Px[j] - Px[i]) * (v - Py[i]) / (Py[j] - Py[i]) + Px[i]) { inside = !inside; }
            }
            return inside;
        }
        /// The distance from a point to the star's outline.
        static float EdgeDistance(float u, float v) {
            Points();
            float best = float.MaxValue;
            for (int i = 0, j = 9; i < 10; j = i++) {
                float ax = Px[j], ay = Py[j], bx = Px[i] - ax, by = Py[i] - ay;
                // The projection is clamped to the segment. Next vertices lie on different radii,
                // so the segment's length is never zero.
                float t = Math.Clamp(((u - ax) * bx + (v - ay) * by) / (bx * bx + by * by), 0, 1);
                float dx = u - (ax + t * bx), dy = v - (ay + t * by);
                best = Math.Min(best, (float)Math.Sqrt(dx * dx + dy * dy));
            }
            return best;
        }
    }
}
