/*
 * Replaces the local player's lobby booster list with a page drawn inside the game's global popup.
 * The page reuses the popup's header, its two text fields as the drawing area, and its X button as
 * the template for every clickable. Open first measures the popup (Frame), then Fill reads the
 * category's boosters, groups them by name, splits them into pages and columns, and creates
 * sprites, texts and cloned buttons. Each Fill rebuilds the shared static lists Made, Hits, Rows
 * and TabArts. Update is the per-frame entry point: it notices when the popup is gone and resets
 * through Closed, and otherwise relays hover, timeouts and keys. A Someone with its own callbacks
 * serves another player's slot in place of the game's persistent inventory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using CellMenu;
using GameData;
using HarmonyLib;
using InControl;
using TMPro;
using UnityEngine;

namespace Boosters;

/// <summary>
/// The booster page: drawn inside the game's own popup in place of the lobby bar's booster list, with category tabs,
/// a favourites view, pages, hints, putting boosters on and taking them off, and dropping them.
/// </summary>
internal static class Organizer
{
    /// <summary>
    /// A page holds at most 24 * 3 = 72 cells, headings included; Fill passes this product to Even
    /// as the page size, and Grid later chooses how many columns the page really uses.
    /// </summary>
    private const int RowsPerColumn = 24;
    private const int Columns = 3;
    /// <summary>
    /// Grid never makes a row taller than the grid's height divided by nine, so a short page stacks
    /// its few rows from the top instead of stretching them.
    /// </summary>
    private const int BigRows = 9;
    /// <summary>
    /// Seconds of unscaled time that a first DROP press stays armed before Disarm resets it or a
    /// later press re-arms it.
    /// </summary>
    private const float ArmedFor = 4f;
    /// <summary>
    /// Upper limit on how much Frame enlarges the popup; enlargements of 1.02 or less are skipped
    /// entirely.
    /// </summary>
    private const float MaxScale = 1.5f;
    private const string White = "#FFFFFF";
    private const string Grey = "#8A9099";
    private const string Soft = "#AEB5BD";
    private const string GoldText = "#FFC83D";
    private const string NewText = "#FFA500";

    /// <summary>
    /// Non-null exactly while the page is considered open (IsOpen); Showing compares it with the
    /// popup the game's layer currently shows.
    /// </summary>
    private static CM_GlobalPopup? _popup;
    private static CM_PlayerLobbyBar? _bar;
    /// <summary>
    /// Null when the page serves the local player, in which case the game's persistent inventory
    /// calls are used; otherwise its Wears and Wear callbacks read and change what is worn.
    /// </summary>
    private static Someone? _for;
    private static CM_Item? _close;
    /// <summary>
    /// A game booster icon whose sprites, materials and layout rows copy; when it is null or
    /// collected, rows are drawn without icons.
    /// </summary>
    private static CM_BoosterIcon? _iconLike;
    private static TextMeshPro? _head;
    private static TextMeshPro? _upper;
    private static TextMeshPro? _lower;
    private static TextMeshPro? _keys;
    private static TextMeshPro? _measure;
    /// <summary>
    /// The parent of the popup's upper text; every Box is in its local units and all created art is
    /// parented to it.
    /// </summary>
    private static Transform? _plane;
    private static Camera? _cam;
    /// <summary>
    /// The union of the upper and lower text rectangles in plane units; Fill divides this room into
    /// tabs, grid and key line.
    /// </summary>
    private static Box _area;
    /// <summary>
    /// The X button's collider bounds in plane units, used by Tabs to keep category tabs off it;
    /// null when no collider was found or the measurement threw.
    /// </summary>
    private static Box? _xBox;
    private static float _z;
    /// <summary>
    /// Expiry time, in unscaled seconds, of the armed DROP; only meaningful while _armed is not
    /// zero.
    /// </summary>
    private static float _armedUntil;
    private static int _layer;
    private static int _sortLayer;
    private static int _order;
    private static int _category;
    private static int _page;
    private static int _pages;
    /// <summary>
    /// Shared by every error and warning log here, so at most ten of them are written in total; it
    /// is never reset.
    /// </summary>
    private static int _errors;
    private static int _changes;
    /// <summary>
    /// Update does nothing during this frame, so input read in the frame the page opened is not
    /// acted on by the page.
    /// </summary>
    private static int _openedFrame;
    /// <summary>
    /// Instance id of the booster whose DROP is armed; 0 means none, so a booster with id 0 could
    /// not be armed.
    /// </summary>
    private static uint _armed;
    private static View _view;
    /// <summary>
    /// Whether the key line shows controller buttons; Device flips it according to the device used
    /// last.
    /// </summary>
    private static bool _pad;
    /// <summary>
    /// The flags down to _noHintSaid each make one informational log line appear once per session.
    /// </summary>
    private static bool _hoverSaid;
    private static bool _treeSaid;
    private static bool _iconSaid;
    private static bool _insteadSaid;
    private static bool _hintSaid;
    private static bool _noHintSaid;
    private static RowArt? _hintFor;
    /// <summary>
    /// Method found by reflection in a loaded assembly to name controller buttons; _shortLooked
    /// stops the assembly search from repeating even when nothing was found.
    /// </summary>
    private static MethodInfo? _short;
    private static bool _shortLooked;
    /// <summary>
    /// Cached icon layout: picture scale, x and y offset as fractions of the icon size, and the
    /// background and picture materials; _laidOut marks it filled.
    /// </summary>
    private static (float, float, float, (Material?, Material?)) _layout;
    private static bool _laidOut;

    private static readonly Color RowBg = Art.Hex("#1C2127", 0.96f);
    private static readonly Color RowLit = Art.Hex("#2E3743", 0.98f);
    private static readonly Color FavBg = Art.Hex("#3B3116", 0.97f);
    private static readonly Color FavLit = Art.Hex("#54451E", 0.98f);
    private static readonly Color Gold = Art.Hex(GoldText, 1f);
    private static readonly Color StarOff = Art.Hex("#7A838D", 0.9f);
    private static readonly Color LineColour = Art.Hex("#4E5761", 1f);
    private static readonly Color TabBg = Art.Hex("#1C2127", 0.96f);
    private static readonly Color TabLit = Art.Hex("#2E3743", 0.98f);
    private static readonly Color TabOn = Art.Hex("#3D4754", 1f);
    private static readonly Color DropBg = Art.Hex("#3A1F22", 0.97f);
    private static readonly Color DropLit = Art.Hex("#5A2A2F", 0.98f);
    private static readonly Color DropArmed = Art.Hex("#B3261E", 1f);
    private static readonly Color Blood = Art.Hex("#A8152B", 1f);
    private static readonly Color InUseBg = Art.Hex("#3A0F18", 0.97f);
    private static readonly Color InUseLit = Art.Hex("#4F1522", 0.98f);
    private static readonly Color StarRed = Art.Hex("#D21A36", 1f);
    private static readonly Color StarRedLit = Art.Hex("#FF6E80", 1f);
    private static readonly Color InfoBg = Art.Hex("#4E5761", 0.95f);
    private static readonly Color InfoLit = Art.Hex("#7A838D", 0.98f);
    private static readonly Color BonusBox = Art.Hex("#90EE90", 0.16f);
    private static readonly Color DrawbackBox = Art.Hex("#FF5050", 0.22f);
    private static readonly Color ConditionBox = Art.Hex("#FFA500", 0.18f);
    private static readonly Color HintBg = Art.Hex("#0D1014", 0.98f);

    /// <summary>
    /// Every GameObject the page created; Clear destroys them before each rebuild, while Closed
    /// only empties the list.
    /// </summary>
    private static readonly List<GameObject> Made = new();
    /// <summary>
    /// One entry per cloned button, holding its hover callback and the hover state seen last frame.
    /// </summary>
    private static readonly List<Hit> Hits = new();
    /// <summary>
    /// Art of the booster rows on the current page, repainted on hover, favourite changes and DROP
    /// arming.
    /// </summary>
    private static readonly List<RowArt> Rows = new();
    private static readonly List<TabArt> TabArts = new();
    private static readonly List<GameObject> HintArt = new();
    /// <summary>
    /// Ids of untouched boosters shown since opening; Closed marks each one seen, and Wear, Drop
    /// and Touch remove ids handled earlier.
    /// </summary>
    private static readonly HashSet<uint> Seen = new();

    public static bool IsOpen => _popup is not null;

    /// <summary>
    /// Compares the bar's player with the local player by their native pointers; a bar without a
    /// player, or no local player, counts as not own.
    /// </summary>
    private static bool Own(CM_PlayerLobbyBar? bar)
    {
        var player = bar?.m_player;
        var local = SNetwork.SNet.LocalPlayer;
        return player != null && local != null && player.Pointer == local.Pointer;
    }

    /// <summary>
    /// Opens the page for another player's bar. False when it cannot be opened.
    /// </summary>
    internal static bool OpenFor(CM_PlayerLobbyBar? bar, int category, Someone who)
    {
        // Both callbacks are required because Entries and Wear call them without checks; a second
        // page is refused while one is already open.
        if (bar == null || who == null || who.Wears == null || who.Wear == null) return false;
        if (IsOpen) return false;
        bar.HidePopup();                       // the bar's own popup is not left over the page
        var opened = Open(bar, category, who);
        if (opened) Plugin.L.LogInfo($"organizer: the booster page opened for {who.Name}{(who.Pad != null ? $" ({who.Pad.Name})" : "")}");
        return opened;
    }

    /// <summary>
    /// The bar the page is open on.
    /// </summary>
    internal static CM_PlayerLobbyBar? OpenBar => IsOpen ? _bar : null;

    /// <summary>
    /// True while the page is open for another player.
    /// </summary>
    internal static bool ForSomeone => IsOpen && _for != null;

    /// <summary>
    /// True for the popup itself and anything under it, which includes every cloned button and
    /// created art.
    /// </summary>
    internal static bool Holds(Transform? t)
        => IsOpen && _popup != null && t != null && t.IsChildOf(_popup.transform);

    /// <summary>
    /// The page's own buttons that are live.
    /// </summary>
    internal static List<Component> Buttons()
    {
        // Hits whose button has been collected or is inactive in the hierarchy are left out.
        var list = new List<Component>();
        foreach (var h in Hits)
            if (h.Item != null && !h.Item.WasCollected && h.Item.gameObject.activeInHierarchy)
                list.Add(h.Item);
        return list;
    }

    /// <summary>
    /// The booster row to rest a cursor on: the worn booster's, else the first listed.
    /// </summary>
    internal static Component? FirstRow()
    {
        // Hits are walked in creation order; a row hit is matched to its RowArt by the body
        // button's native pointer, and the worn booster's button wins over the first row found.
        // With no rows, for example an empty view, the result is null.
        Component? first = null;
        for (var i = 0; i < Hits.Count; i++)
        {
            var h = Hits[i];
            if (h.Name != "row" || h.Item == null || h.Item.WasCollected) continue;
            first ??= h.Item;
            var r = Rows.FindIndex(x => x.Body != null && x.Body.Pointer == h.Item.Pointer);
            if (r >= 0 && Rows[r].E.On) return h.Item;
        }
        return first;
    }

    /// <summary>
    /// Closes our page.
    /// </summary>
    internal static void CloseNow()
    {
        // Only our own popup is hidden; the next Update then finds it gone and runs Closed.
        if (Showing(out _))
            GlobalPopupMessageManager.HidePopup();
    }

    /// <summary>
    /// Whether a controller drives the page: the page's player's own pad when it is open for someone.
    /// </summary>
    private static bool Reads(InControl.InputDevice? d)
    {
        // With a Someone that has a pad, only that pad counts. Otherwise every device counts
        // except those Page.OthersPad claims; all devices count when that check is unset, and a
        // device counts when the check throws.
        if (d == null) return false;
        if (_for != null && _for.Pad != null) return d.Pointer == _for.Pad.Pointer;
        try { return Page.OthersPad == null || !Page.OthersPad(d); }
        catch { return true; }
    }

    /// <summary>
    /// Shared by the lobby patch and OpenFor. It returns false whenever the game's own list should
    /// run instead, and it leaves _popup set only on success.
    /// </summary>
    private static bool Open(CM_PlayerLobbyBar bar, int category, Someone? who)
    {
        try
        {
            // If our popup is already the one shown, opening counts as done without a rebuild. The
            // out layer is still needed below to detect a foreign popup.
            if (Showing(out var layer)) return true;
            if (layer is not null && layer.Popup != null)
            {
                Plugin.L.LogInfo("organizer: another popup is showing; the game's list instead");
                return false;
            }

            // The popup is shown with single-space texts and an empty close callback; the page
            // draws its own content over the text area.
            var popup = GlobalPopupMessageManager.ShowPopup(new PopupMessage
            {
                PopupType = default,
                BlinkInContent = false,
                BlinkTimeInterval = 0f,
                Header = who == null ? "BOOSTERS" : "BOOSTERS: " + who.Name.ToUpperInvariant(),
                UpperText = " ",
                LowerText = " ",
                OnCloseCallback = DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(new Action(() => { })),
            });

            // When ShowPopup returns null but the layer now holds a popup, that popup is adopted.
            if (popup == null && layer is not null) popup = layer.Popup;
            if (popup == null)
            {
                Plugin.L.LogWarning("organizer: the game's popup didn't open");
                return false;
            }

            _popup = popup;
            _bar = bar;
            _for = who;
            // Categories outside 0 to 2 are clamped. The view starts on favourites only when this
            // category has at least one favourite.
            _category = Math.Clamp(category, 0, 2);
            _view = FirstView(_category);
            _page = 0;
            _armed = 0;

            _head = popup.m_headerText;
            _upper = popup.m_upperText;
            _lower = popup.m_lowerText;
            _close = popup.m_closeButton;
            // Without all four parts the page cannot be drawn, so the popup is hidden and the
            // state goes back to closed.
            if (_head == null || _upper == null || _lower == null || _close == null)
            {
                Plugin.L.LogWarning("organizer: the popup has no texts or no X: closed");
                GlobalPopupMessageManager.HidePopup();
                _popup = null;
                return false;
            }

            _cam = Camera();
            // Shared view state is set before Frame and Fill, which read it.
            _iconLike = IconSource(bar);
            _changes = 0;
            Seen.Clear();
            _openedFrame = Time.frameCount;
            // Shows controller keys when a readable pad is pressed now, or keeps the previous
            // choice unless the left mouse button is held; a mouse click that opens the page
            // therefore shows keyboard keys.
            _pad = PadPressedNow() || (_pad && !Input.GetMouseButton(0));
            // Frame must run before Fill, because Fill's boxes, depth and sorting all come from
            // the values Frame measures.
            Frame();
            Fill();
            return true;
        }
        catch (Exception ex)
        {
            // On any failure the popup is hidden if it was taken and _popup is cleared, so IsOpen
            // is false and the lobby patch runs the game's list.
            if (_errors++ < 10) Plugin.L.LogError($"organizer: not opened: {ex}");
            try { if (_popup is not null) GlobalPopupMessageManager.HidePopup(); } catch { }
            _popup = null;
            return false;
        }
    }

    /// <summary>
    /// Favourites first when the category has any favourite, otherwise all.
    /// </summary>
    private static View FirstView(int c) => CountOf(c, favouritesOnly: true) > 0 ? View.Favourites : View.All;

    /// <summary>
    /// Prefers the popup layer's GUI camera, then the first enabled camera whose culling mask
    /// includes the popup's layer, then the main camera; the result may be null.
    /// </summary>
    private static Camera? Camera()
    {
        var layer = GuiManager.GlobalPopupMessageLayer;
        var controller = layer is not null ? layer.m_guiCamera : null;
        var cam = controller != null ? controller.m_camera : null;
        if (cam != null) return cam;
        var mask = 1 << _popup!.gameObject.layer;
        foreach (var c in UnityEngine.Camera.allCameras)
            if (c != null && c.enabled && (c.cullingMask & mask) != 0) return c;
        return UnityEngine.Camera.main;
    }

    /// <summary>
    /// Measures the popup: the page's room is the upper and the lower text together. Positions below are in the popup's own units.
    /// A popup that is small on the screen is scaled up.
    /// </summary>
    private static void Frame()
    {
        // Positions are taken relative to this parent, so later placement needs no world
        // coordinates.
        _plane = _upper!.transform.parent;

        var upper = RectIn(_upper.rectTransform);
        // Combining upper and lower rectangles gives one room spanning both text fields.
        _area = upper.With(RectIn(_lower!.rectTransform));
        _z = _upper.transform.localPosition.z;
        // Created art copies the text's layer, sorting layer and order so it renders with the
        // popup; the order offsets used later stack art above the text.
        _layer = _upper.gameObject.layer;
        var rend = _upper.GetComponent<MeshRenderer>();
        _sortLayer = rend != null ? rend.sortingLayerID : 0;
        _order = rend != null ? rend.sortingOrder : 0;

        // The blank popup texts are emptied, and the header no longer wraps, so a long player name
        // overflows in one line.
        _upper.text = "";
        _lower.text = "";
        _head!.enableWordWrapping = false;
        _head.overflowMode = TextOverflowModes.Overflow;

        Tree();

        // The header, the room and the X's position together bound the whole popup; growing that
        // box by 3% of the room's width and 4% of its height gives the outer size tested for
        // scaling.
        var head = _area.With(RectIn(_head.rectTransform));
        var c = _plane.InverseTransformPoint(_close!.transform.position);
        var whole = head.With(new Box(c.x, c.y, c.x, c.y));
        var outer = whole.Inset(-_area.W * 0.03f, -_area.H * 0.04f);

        _xBox = null;
        try
        {
            // Failure here only leaves _xBox null, so the category tabs may then overlap the X.
            var collider = _close.GetComponent<BoxCollider2D>() ?? _close.GetComponentInChildren<BoxCollider2D>(true);
            if (collider != null)
            {
                var b = collider.bounds;
                var p0 = _plane.InverseTransformPoint(b.m_Center - b.m_Extents);
                var p1 = _plane.InverseTransformPoint(b.m_Center + b.m_Extents);
                _xBox = new Box(p0.x, p0.y, p1.x, p1.y);
            }
        }
        catch { }

        // Scale is the largest factor that fits the outer box into 95% of the camera's width and
        // 90% of its height, clamped from 1 to MaxScale. For example, 1000x600 px on a 1920x1080
        // camera gives min(1.824, 1.62) = 1.62, clamped to 1.5.
        var (w, h) = Px(outer);
        float pw = _cam != null ? _cam.pixelWidth : Screen.width;
        float ph = _cam != null ? _cam.pixelHeight : Screen.height;
        var scale = 1f;
        // Without a camera, Px returns zero sizes, so the popup is never scaled.
        if (w > 1f && h > 1f && pw > 1f && ph > 1f)
        {
            scale = Math.Clamp(Math.Min(pw * 0.95f / w, ph * 0.9f / h), 1f, MaxScale);
            if (scale > 1.02f)
                _popup!.transform.localScale = _popup.transform.localScale * scale;
            else
                scale = 1f;
        }

        var (aw, ah) = Px(_area);
        Plugin.L.LogInfo($"organizer: the page's room {_area.W:0}x{_area.H:0} units, {aw:0}x{ah:0} px of the camera's {pw:0}x{ph:0} (screen {Screen.width}x{Screen.height})" +
                         $"{(scale > 1f ? $" (the popup {scale:0.00} times its size)" : "")}; layer {_layer}, sorting {_sortLayer}/{_order}; " +
                         $"{(_iconLike != null ? "icons' sprites from " + _iconLike.name : "no icons")}");
    }

    /// <summary>
    /// Lists the popup's parts once, for the log.
    /// </summary>
    private static void Tree()
    {
        // Runs at most once per session, on the first open.
        if (_treeSaid) return;
        _treeSaid = true;
        try
        {
            var parts = new List<string>();
            foreach (var r in _popup!.GetComponentsInChildren<Renderer>(true))
            {
                // At most 30 renderers are listed, and each path is built upward toward the popup
                // root until it is longer than 120 characters.
                if (r == null || parts.Count >= 30) continue;
                var t = r.transform;
                var path = t.name;
                for (var p = t.parent; p != null && p != _popup.transform && path.Length < 120; p = p.parent)
                    path = p.name + "/" + path;
                parts.Add($"{path} [{r.GetIl2CppType().Name}] layer {r.gameObject.layer} sorting {r.sortingLayerID}/{r.sortingOrder} z {t.position.z:0.##}{(r.enabled ? "" : " off")}");
            }
            var collider = _close!.GetComponentInChildren<BoxCollider2D>(true);
            Plugin.L.LogInfo($"organizer: the popup's parts (once): X {_close.name} [{_close.GetIl2CppType().Name}] under {_close.transform.parent?.name}, " +
                             $"collider {(collider != null ? $"{collider.size.x:0}x{collider.size.y:0}" : "none")}; texts under {_upper!.transform.parent?.name}\n  " +
                             string.Join("\n  ", parts));
        }
        catch (Exception ex)
        {
            Plugin.L.LogInfo($"organizer: the popup's parts not listed: {ex.Message}");
        }
    }

    /// <summary>
    /// Each of the rect's four corners is carried into plane space and the minimum and maximum are
    /// kept, so any scale or rotation between the text and the plane still yields an axis-aligned
    /// box.
    /// </summary>
    private static Box RectIn(RectTransform r)
    {
        var rect = r.rect;
        var x0 = float.MaxValue;
        var y0 = float.MaxValue;
        var x1 = float.MinValue;
        var y1 = float.MinValue;
        foreach (var (x, y) in new[] { (rect.xMin, rect.yMin), (rect.xMin, rect.yMax), (rect.xMax, rect.yMin), (rect.xMax, rect.yMax) })
        {
            var p = _plane!.InverseTransformPoint(r.TransformPoint(new Vector3(x, y, 0f)));
            x0 = Math.Min(x0, p.x);
            y0 = Math.Min(y0, p.y);
            x1 = Math.Max(x1, p.x);
            y1 = Math.Max(y1, p.y);
        }
        return new Box(x0, y0, x1, y1);
    }

    /// <summary>
    /// Projects the box's two corners to screen pixels and returns the absolute differences;
    /// without a camera the result is (0, 0).
    /// </summary>
    private static (float, float) Px(Box b)
    {
        if (_cam == null) return (0f, 0f);
        var a = _cam.WorldToScreenPoint(_plane!.TransformPoint(new Vector3(b.X0, b.Y0, 0f)));
        var c = _cam.WorldToScreenPoint(_plane.TransformPoint(new Vector3(b.X1, b.Y1, 0f)));
        return (Math.Abs(c.x - a.x), Math.Abs(c.y - a.y));
    }

    private static List<Entry> Entries(int c)
    {
        // Zero means nothing is worn, so no entry is marked On; it stays zero when reading what is
        // worn throws.
        uint worn = 0;
        try
        {
            if (_for != null)
            {
                // For another player, the Someone callback is asked for the worn instance id of
                // this category.
                worn = _for.Wears(c);
            }
            else
            {
                var on = PersistentInventoryManager.GetActiveBoosterImplant((BoosterImplantCategory)c);
                if (on is not null) worn = on.InstanceId;
            }
        }
        catch (Exception ex)
        {
            if (_errors++ < 10) Plugin.L.LogWarning($"organizer: what is worn not read: {ex.Message}");
        }

        var list = new List<Entry>();
        // Items decides which boosters appear; each becomes an Entry with its texts, worth and
        // wear state.
        foreach (var item in Items(c))
        {
            var implant = item.Implant;
            var e = new Entry
            {
                Kind = Inventory.Kind(implant),
                Name = Words.Name(implant),
                Body = Words.Of(implant),
                Parts = Words.Parts(implant),
                Id = item.InstanceId,
                Mine = Inventory.IsMine(item.InstanceId),
                Uses = implant.Uses,
                Unending = Lists.Unending(implant),
                Worth = Words.Worth(implant),
                Category = (BoosterImplantCategory)c,
            };
            // An entry that IsMine is never New; the others are New until the game marks them
            // touched.
            e.New = !e.Mine && !item.Touched;
            // The worn != 0 check keeps a zero worn id from marking an item with id 0 as worn.
            e.On = worn != 0 && item.InstanceId == worn;
            // A missing or failing template leaves Effect at its default, which Picture then
            // matches like any other value.
            try { e.Effect = implant.Template is not null ? implant.Template.MainEffectType : default; }
            catch { }
            list.Add(e);
        }
        return list;
    }

    /// <summary>
    /// With Settings.All on, the list comes from Inventory.Of, but only when the account's own
    /// category list contains that list's first item; otherwise it is empty. With it off, the
    /// account's items are used minus those IsMine reports.
    /// </summary>
    private static List<BoosterImplantInventoryItem> Items(int c)
    {
        var list = new List<BoosterImplantInventoryItem>();
        var account = Account(c);
        if (Settings.All.On)
        {
            var all = Inventory.Of(c);
            if (account is null || all.Count == 0 || !account.Contains(all[0])) return list;
            foreach (var it in all)
                if (it?.Implant is not null) list.Add(it);
            return list;
        }
        for (var i = 0; account is not null && i < account.Count; i++)
        {
            var it = account[i];
            if (it?.Implant is not null && !Inventory.IsMine(it.InstanceId)) list.Add(it);
        }
        return list;
    }

    /// <summary>
    /// Returns null when the manager, its booster inventory or the category slot is missing, or
    /// when c is outside the categories array.
    /// </summary>
    private static Il2CppSystem.Collections.Generic.List<BoosterImplantInventoryItem>? Account(int c)
    {
        var manager = PersistentInventoryManager.Current;
        var categories = manager != null && manager.m_boosterImplantInventory is not null ? manager.m_boosterImplantInventory.Categories : null;
        if (categories is null || c < 0 || c >= categories.Length || categories[c] is null) return null;
        return categories[c].Inventory;
    }

    /// <summary>
    /// Rebuilds the item list on every call; Tabs calls it once per category and each favourites
    /// label repaint calls it again.
    /// </summary>
    private static int CountOf(int c, bool favouritesOnly)
    {
        var items = Items(c);
        if (!favouritesOnly) return items.Count;
        return items.Count(it => Settings.IsFavourite(Inventory.Kind(it.Implant)));
    }

    /// <summary>
    /// Groups are keyed by the exact name but sorted case-insensitively. Inside a group, entries
    /// are ordered by plain body text, then by higher worth first, then by id, so the order is
    /// stable between rebuilds.
    /// </summary>
    private static List<(string, List<Entry>)> Group(List<Entry> entries)
        => entries
            .GroupBy(e => e.Name)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => (g.Key, g.OrderBy(e => Words.Plain(e.Body), StringComparer.OrdinalIgnoreCase)
                                  .ThenByDescending(e => e.Worth)
                                  .ThenBy(e => e.Id)
                                  .ToList()))
            .ToList();

    /// <summary>
    /// Splits the groups into pages of at most max cells; a group cut by a page is headed again on the next.
    /// </summary>
    private static List<List<Cell>> Pages(List<(string, List<Entry>)> groups, int max)
    {
        // Each run of a group starts with a heading cell. A new page starts before a heading when
        // the heading and up to three entries would not fit. Entries then fill the page to max,
        // and any rest goes onto the next page under a repeated heading with More set. With max
        // 72: a page at 70 cells and a group of 5 needs 4, so the group opens a new page; at 60
        // cells a group of 20 fits 11 entries, and the other 9 continue on the next page.
        var pages = new List<List<Cell>>();
        var page = new List<Cell>();
        foreach (var (head, list) in groups)
        {
            var i = 0;
            var more = false;
            while (i < list.Count)
            {
                var need = 1 + Math.Min(list.Count - i, 3);
                if (page.Count > 0 && page.Count + need > max)
                {
                    pages.Add(page);
                    page = new List<Cell>();
                }
                page.Add(new Cell { Head = head, HeadCount = list.Count, More = more });
                while (i < list.Count && page.Count < max)
                    page.Add(new Cell { E = list[i++] });
                if (i < list.Count)
                {
                    pages.Add(page);
                    page = new List<Cell>();
                    more = true;
                }
            }
        }
        if (page.Count > 0) pages.Add(page);
        return pages;
    }

    /// <summary>
    /// The same number of pages, filled more evenly.
    /// </summary>
    private static List<List<Cell>> Even(List<(string, List<Entry>)> groups, int max)
    {
        // Starts from the page count at full size. It then tries sizes from the rounded-up average
        // cells per page upward and keeps the first size needing no more pages. With 80 cells over
        // 2 pages, it first tries 40 per page.
        var pages = Pages(groups, max);
        if (pages.Count < 2) return pages;
        for (var fill = (pages.Sum(p => p.Count) + pages.Count - 1) / pages.Count; fill < max; fill++)
        {
            var tried = Pages(groups, fill);
            if (tried.Count <= pages.Count) return tried;
        }
        return pages;
    }

    /// <summary>
    /// Column and row of each cell, or null when they don't fit.
    /// </summary>
    private static List<(Cell, int, int)>? Place(List<Cell> cells, int cols, int rows)
    {
        // Cells whose E is null are headings; Place walks them in order down each column.
        var placed = new List<(Cell, int, int)>();
        var col = 0;
        var row = 0;
        Cell? head = null;
        foreach (var cell in cells)
        {
            if (cell.E == null)
            {
                // A heading that would sit in the column's last row moves to the next column, so
                // it is never left without an entry under it.
                if (row > 0 && row + 2 > rows)
                {
                    col++;
                    row = 0;
                }
                head = cell;
            }
            else if (row >= rows)
            {
                col++;
                row = 0;
                if (col >= cols) return null;
                if (head != null)
                    placed.Add((new Cell { Head = head.Head, HeadCount = head.HeadCount, More = true }, col, row++));
            }
            if (col >= cols) return null;
            placed.Add((cell, col, row++));
        }
        return placed;
    }

    private static void Fill()
    {
        // All earlier art and buttons are destroyed first, so every call rebuilds the whole page
        // from the current inventory and favourites.
        Clear();
        var all = Entries(_category);
        var favourites = all.Where(e => Settings.IsFavourite(e.Kind)).ToList();
        var shown = _view == View.Favourites ? favourites : all;
        var pages = Even(Group(shown), RowsPerColumn * Columns);
        _pages = Math.Max(1, pages.Count);
        // Keeps the page index valid when drops or favourite changes shrink the page count.
        _page = Math.Clamp(_page, 0, _pages - 1);

        var tabH = _area.H * 0.085f;
        var footH = _area.H * 0.055f;
        var gap = _area.H * 0.025f;
        var tabs = new Box(_area.X0, _area.Y1 - tabH, _area.X1, _area.Y1);
        var grid = new Box(_area.X0, _area.Y0 + footH + gap, _area.X1, _area.Y1 - tabH - gap);
        Tabs(tabs);

        var rows = 0;
        var cols = 0;
        if (shown.Count == 0)
            Empty(grid, all.Count);
        else
            (cols, rows) = Grid(grid, pages[_page]);
        Foot(new Box(_area.X0, _area.Y0, _area.X1, _area.Y0 + footH));

        // Only new entries in the shown list join Seen, so new boosters hidden by the favourites
        // view stay unseen.
        foreach (var e in shown)
            if (e.New) Seen.Add(e.Id);

        Plugin.L.LogInfo($"organizer: {Category(_category)}, {(_view == View.Favourites ? "favourites" : "all")}: {shown.Count} of {all.Count} " +
                         $"{(Settings.All.On ? "unlocked" : "of your own")}{(_pages > 1 ? $", page {_page + 1} of {_pages}" : "")}, " +
                         $"{cols} columns of {rows} rows, {Hits.Count} buttons{(_iconLike == null ? ", no icons" : "")}");
    }

    private static void Clear()
    {
        // Objects already destroyed compare equal to null in Unity and are skipped.
        foreach (var go in Made)
            if (go != null) UnityEngine.Object.Destroy(go);
        Made.Clear();
        Hits.Clear();
        Rows.Clear();
        TabArts.Clear();
        HintArt.Clear();
        _hintFor = null;
        _keys = null;
        _measure = null;
    }

    /// <summary>
    /// Falls back to the enum's name when the game gives no public name or the lookup throws.
    /// </summary>
    private static string Category(int c)
    {
        string? name = null;
        try { name = BoosterImplantTemplateDataBlock.GetImplantCategoryPublicName((BoosterImplantCategory)c, false); }
        catch { }
        return !string.IsNullOrWhiteSpace(name) ? name : ((BoosterImplantCategory)c).ToString();
    }

    /// <summary>
    /// The tab row: FAVOURITES and ALL on the left, the categories on the right (clear of X), the page arrows between.
    /// </summary>
    private static void Tabs(Box b)
    {
        // The two view tabs are 16.5% of the strip's width, the category tabs 14%, with gaps of
        // 0.8%.
        var gap = b.W * 0.008f;
        var h = b.H;
        var wide = b.W * 0.165f;
        var narrow = b.W * 0.14f;
        var x = b.X0;
        // This count is computed once here, while the favourites label recounts on each paint, so
        // Mark's repaint updates it without a rebuild.
        var all = CountOf(_category, false);

        Tab(new Box(x, b.Y0, x + wide, b.Y1), () => $"FAVOURITES  <color={GoldText}>{CountOf(_category, true)}</color>",
            _view == View.Favourites, () => SetView(View.Favourites), "favourites");
        x += wide + gap;
        Tab(new Box(x, b.Y0, x + wide, b.Y1), () => $"ALL  <color={Grey}>{all}</color>",
            _view == View.All, () => SetView(View.All), "all");

        var right = b.X1;
        // When the X's box overlaps the strip, the category tabs end left of it.
        if (_xBox is { } xb && xb.Y0 < b.Y1 && xb.Y1 > b.Y0 && xb.X0 < b.X1 && xb.X1 > b.X0)
            right = Math.Min(right, xb.X0 - gap);
        // Laid out from right to left, from category 2 down, so category 0 ends up leftmost of the
        // three.
        for (var i = 2; i >= 0; i--)
        {
            var cat = i;
            var n = CountOf(i, false);
            Tab(new Box(right - narrow, b.Y0, right, b.Y1), () => $"{Category(cat).ToUpperInvariant()}  <color={Grey}>{n}</color>",
                cat == _category, () => SetCategory(cat), "category " + cat);
            right -= narrow + gap;
        }

        // Page arrows and the page label appear only with more than one page, in the space between
        // the view tabs and the category tabs; an arrow is at most 1.3 strip heights wide, or a
        // quarter of that space.
        if (_pages <= 1) return;
        var from = x + wide + gap;
        var to = right;
        var arrow = Math.Min(h * 1.3f, (to - from) * 0.25f);
        Tab(new Box(from, b.Y0, from + arrow, b.Y1), () => "<", false, () => Turn(-1), "page back");
        Text(new Box(from + arrow, b.Y0, to - arrow, b.Y1), h * 0.42f, TextAlignmentOptions.Center, $"<color={Soft}>PAGE {_page + 1}/{_pages}</color>", "page");
        Tab(new Box(to - arrow, b.Y0, to, b.Y1), () => ">", false, () => Turn(1), "page on");
    }

    private static void SetView(View v)
    {
        // Pressing the active view does nothing; a change returns to the first page and rebuilds.
        if (_view == v) return;
        _view = v;
        _page = 0;
        Fill();
    }

    private static void SetCategory(int c)
    {
        if (_category == c) return;
        _category = c;
        _page = 0;
        // Switching category also cancels any armed DROP, since the armed id belongs to the old
        // list.
        _armed = 0;
        Fill();
    }

    private static void Turn(int by)
    {
        // Clamped to the existing pages, so a press at either end does nothing.
        var page = Math.Clamp(_page + by, 0, _pages - 1);
        if (page == _page) return;
        _page = page;
        Fill();
    }

    /// <summary>
    /// The label is a function so PaintTab can recompute it; the gold underline exists only on the
    /// active tab.
    /// </summary>
    private static void Tab(Box b, Func<string> label, bool on, Action press, string name)
    {
        var art = new TabArt { Label = label, On = on };
        art.Bg = Sheet(b, on ? TabOn : TabBg, 1, "tab " + name);
        if (on) art.Under = Bar(new Box(b.X0, b.Y0, b.X1, b.Y0 + Math.Max(b.H * 0.07f, 1.5f)), Gold, 2, "tab line");
        art.Text = Text(b.Inset(b.H * 0.2f, 0f), b.H * 0.42f, TextAlignmentOptions.Center, "", "tab " + name);
        TabArts.Add(art);
        PaintTab(art);
        Clickable(b, press, lit =>
        {
            art.Lit = lit;
            PaintTab(art);
        }, "tab " + name);
    }

    /// <summary>
    /// The active tab is bold with white text; a lit tab turns white; the others use the soft grey.
    /// </summary>
    private static void PaintTab(TabArt t)
    {
        if (t.Bg != null) t.Bg.color = t.On ? TabOn : t.Lit ? TabLit : TabBg;
        if (t.Text != null)
            t.Text.text = $"<color={(t.On || t.Lit ? White : Soft)}>{(t.On ? "<b>" : "")}{t.Label()}{(t.On ? "</b>" : "")}</color>";
    }

    /// <summary>
    /// Lays a page's cells out in one to three columns; returns the columns and rows used.
    /// </summary>
    private static (int, int) Grid(Box g, List<Cell> cells)
    {
        // One column for up to 10 cells, two for up to 40, otherwise three.
        var n = cells.Count;
        var cols = n <= 10 ? 1 : n <= 40 ? 2 : Columns;
        List<(Cell, int, int)>? placed = null;
        // Row count starts at the even share, rounded up, and grows until Place fits; the loop
        // stops at n + 2 * cols rows, and a fit still failing there draws nothing.
        var rows = Math.Max(1, (n + cols - 1) / cols);
        for (; rows <= n + 2 * cols && placed == null; rows++)
            placed = Place(cells, cols, rows);
        // The loop increments once more after Place succeeds, so this takes the row count back to
        // the one that fitted.
        rows--;
        if (placed == null) return (0, 0);

        var gap = g.W * 0.02f;
        // A single column is 62% of the grid's width and centred; several columns share the width,
        // less 2% gaps between them.
        var width = cols == 1 ? Math.Min(g.W, g.W * 0.62f) : (g.W - gap * (cols - 1)) / cols;
        var x0 = cols == 1 ? g.Cx - width * 0.5f : g.X0;
        // Row height is the grid's height over the row count, but no more than a ninth of it; with
        // 4 rows each row is H/9 and the rest of the grid is left empty below.
        var step = Math.Min(g.H / rows, g.H / BigRows);
        foreach (var (cell, col, row) in placed)
        {
            var x = x0 + col * (width + gap);
            var top = g.Y1 - row * step;
            var box = new Box(x, top - step, x + width, top);
            if (cell.E == null)
                Heading(box, cell);
            else
                Row(box, cell.E);
        }
        return (cols, rows);
    }

    private static void Heading(Box b, Cell c)
    {
        var h = b.H;
        // The heading text sits slightly right of the cell's left edge, aligned to its bottom,
        // above a thin line.
        var room = new Box(b.X0 + h * 0.15f, b.Y0 + h * 0.12f, b.X1, b.Y1);
        Text(room, h * 0.52f, TextAlignmentOptions.BottomLeft,
            $"<b><color={White}>{c.Head}</color></b>  <color={Grey}>{c.HeadCount}{(c.More ? "  (more)" : "")}</color>", "heading");
        Bar(new Box(b.X0, b.Y0 + h * 0.08f, b.X1, b.Y0 + h * 0.08f + Math.Max(h * 0.05f, 1.2f)), LineColour, 1, "heading line");
    }

    private static void Row(Box b, Entry e)
    {
        var outer = b.H;
        // The drawn row is 7% shorter at the top and bottom than its cell, which leaves gaps
        // between rows; At keeps this inner box for placing the hint.
        var box = new Box(b.X0, b.Y0 + outer * 0.07f, b.X1, b.Y1 - outer * 0.07f);
        var h = box.H;
        var art = new RowArt { E = e, At = box };
        art.Bg = Sheet(box, RowBg, 2, "row");
        art.Edge = Bar(new Box(box.X0, box.Y0 + h * 0.12f, box.X0 + Math.Max(h * 0.1f, 2f), box.Y1 - h * 0.12f), Gold, 3, "row edge");
        var starEnd = box.X0 + h * 1.15f;
        art.Star = Star(box.X0 + h * 0.6f, box.Cy, h * 0.62f);

        var right = box.X1;
        // DROP is offered only on the local player's own page, for entries that do not IsMine, and
        // only with Settings.All off, the same conditions Drop itself checks.
        var droppable = _for == null && !e.Mine && !Settings.All.On;
        var drop = default(Box);
        if (droppable)
        {
            drop = new Box(box.X1 - h * 2.9f, box.Y0 + h * 0.14f, box.X1 - h * 0.14f, box.Y1 - h * 0.14f);
            art.DropBg = Sheet(drop, DropBg, 3, "row drop");
            art.DropText = Text(drop, drop.H * 0.55f, TextAlignmentOptions.Center, "", "row drop");
            right = drop.X0 - h * 0.2f;
        }

        var x = starEnd;
        // Icon returns whether anything was drawn; the info badge and the icon's own button exist
        // only then.
        var icon = Icon(e, x + h * 0.5f, box.Cy, h * 0.92f);
        if (icon)
        {
            var ix = x + h * 0.84f;
            var iy = box.Cy - h * 0.26f;
            var size = h * 0.4f;
            art.Info = Badge(Art.Disc(), ix, iy, size, InfoBg, 6, "row info");
            art.InfoMark = Badge(Art.InfoMark(), ix, iy, size, Color.white, 7, "row info i");
            x += h * 1.15f;
        }

        Effects(e, new Box(x, box.Y0, right - h * 0.15f, box.Y1));
        Rows.Add(art);
        Paint(art);

        // The star region toggles the favourite, while the icon and body regions both put on or
        // take off the booster.
        Clickable(new Box(box.X0, box.Y0, starEnd, box.Y1), () => Mark(art), lit =>
        {
            art.LitStar = lit;
            Paint(art);
        }, "row star", true);
        if (icon)
        {
            Clickable(new Box(starEnd, box.Y0, x, box.Y1), () => Wear(e), lit =>
            {
                art.LitIcon = lit;
                Paint(art);
                Hint(art, lit);
            }, "row icon", true);
        }
        // With an icon, the hint follows the icon's hover; without one it follows the body's. The
        // body's button stops short of DROP so the two do not overlap.
        art.Body = Clickable(new Box(x, box.Y0, droppable ? drop.X0 - h * 0.1f : box.X1, box.Y1), () => Wear(e), lit =>
        {
            art.LitBody = lit;
            Paint(art);
            if (!icon) Hint(art, lit);
        }, "row", true);
        if (droppable)
        {
            Clickable(drop, () => Drop(art), lit =>
            {
                art.LitDrop = lit;
                Paint(art);
            }, "row drop", true);
        }
    }

    /// <summary>
    /// The booster's effects as coloured boxes, then its uses and NEW, shrunk to fit the room.
    /// </summary>
    private static void Effects(Entry e, Box room)
    {
        // Each effect part gets a box coloured by its kind: drawback, condition, or bonus for
        // anything else.
        var parts = new List<(string Text, Color? Box)>();
        foreach (var (text, kind, _) in e.Parts ?? new List<(string, Words.Part, string)>())
        {
            parts.Add((text, kind switch
            {
                Words.Part.Drawback => DrawbackBox,
                Words.Part.Condition => ConditionBox,
                _ => BonusBox,
            }));
        }
        // Uses are listed only for boosters that are not unending and do not IsMine.
        if (!e.Unending && !e.Mine) parts.Add(($"<color={Grey}>{e.Uses} {(e.Uses == 1 ? "use" : "uses")}</color>", null));
        if (e.New) parts.Add(($"<color={NewText}>NEW</color>", null));
        if (parts.Count == 0) return;

        // Sizes derive from half the room's height. When the parts and gaps are wider than the
        // room, everything shrinks by room/total but never below 0.65, for example total 300 in
        // room 200 gives 0.667.
        var font = room.H * 0.5f;
        var pad = font * 0.45f;
        var boxGap = font * 0.5f;
        var textGap = font * 1.2f;
        var widths = parts.Select(p => Measure(p.Text, font) + (p.Box.HasValue ? 2f * pad : 0f)).ToList();
        var total = widths.Sum();
        for (var i = 1; i < parts.Count; i++)
            total += parts[i].Box.HasValue ? boxGap : textGap;
        var fit = total > room.W && total > 0f ? Math.Max(room.W / total, 0.65f) : 1f;
        font *= fit;
        pad *= fit;
        boxGap *= fit;
        textGap *= fit;

        var x = room.X0;
        var tall = Math.Min(font * 1.55f, room.H * 0.8f);
        // Parts that still do not fit are cut: the loop stops once x comes within one font size of
        // the right edge, and the last part ends at the room's edge.
        for (var i = 0; i < parts.Count && x < room.X1 - font; i++)
        {
            if (i > 0) x += parts[i].Box.HasValue ? boxGap : textGap;
            var end = Math.Min(x + widths[i] * fit, room.X1);
            if (parts[i].Box is { } colour)
            {
                Sheet(new Box(x, room.Cy - tall * 0.5f, end, room.Cy + tall * 0.5f), colour, 3, "row effect");
                Text(new Box(x + pad, room.Y0, Math.Max(end - pad, x + pad + 1f), room.Y1), font, TextAlignmentOptions.Center, parts[i].Text, "row effect");
            }
            else
            {
                Text(new Box(x, room.Y0, end, room.Y1), font, TextAlignmentOptions.MidlineLeft, parts[i].Text, "row tail");
            }
            x = end;
        }
    }

    /// <summary>
    /// Uses one hidden text object, recreated after a rebuild destroys it, to measure the width of
    /// rich text in plane units.
    /// </summary>
    private static float Measure(string rich, float font)
    {
        try
        {
            if (_measure == null || _measure.WasCollected)
            {
                _measure = Text(new Box(0f, 0f, 1f, 1f), font, TextAlignmentOptions.MidlineLeft, "", "measure");
                _measure.enableAutoSizing = false;
            }
            // ScaleIn gives plane units per text unit, so the font is divided by it before
            // measuring and the width multiplied back.
            var s = Math.Abs(ScaleIn(_measure.rectTransform));
            if (s < 0.0001f) s = 1f;
            _measure.fontSize = font / s;
            var w = _measure.GetPreferredValues(rich).x * s;
            if (w > 0f && !float.IsNaN(w)) return w;
        }
        catch (Exception ex)
        {
            if (_errors++ < 10) Plugin.L.LogWarning($"organizer: a text not measured: {ex.Message}");
        }
        // Fallback estimate of 0.6 font widths per plain character when measuring fails or gives
        // zero or NaN.
        return Words.Plain(rich).Length * font * 0.6f;
    }

    /// <summary>
    /// The worded effects of a row, shown under it (or above it near the bottom) while it is lit.
    /// </summary>
    private static void Hint(RowArt r, bool show)
    {
        // Unlighting hides the hint only if it belongs to this row, so leaving one row after
        // lighting another does not remove the new hint.
        if (!show)
        {
            if (_hintFor == r) HideHint();
            return;
        }
        HideHint();

        var sb = new StringBuilder();
        // Only parts with words appear, each as its effect text followed by the words in smaller,
        // softer type, with half-size blank lines between parts.
        foreach (var (text, _, words) in r.E.Parts ?? new List<(string, Words.Part, string)>())
        {
            if (string.IsNullOrWhiteSpace(words)) continue;
            if (sb.Length > 0) sb.Append("\n<size=45%> </size>\n");
            sb.Append(text).Append('\n').Append($"<color={Soft}><size=88%>{words}</size></color>");
        }
        if (sb.Length == 0)
        {
            if (!_noHintSaid)
            {
                _noHintSaid = true;
                Plugin.L.LogInfo($"organizer: no words for the hint of {r.E.Kind}");
            }
            return;
        }

        try
        {
            var at = r.At;
            // The font follows half the row height, clamped between 1.8% and 2.6% of the room's
            // height; for a room 1000 units tall and a row 40 tall it is 20.
            var font = Math.Clamp(at.H * 0.5f, _area.H * 0.018f, _area.H * 0.026f);
            var pad = font * 0.7f;
            var edge = Math.Max(font * 0.08f, 1.2f);
            var text = sb.ToString();
            var width = Math.Min(Measure(text, font), _area.W * 0.36f);
            var height = Tall(text, font, width);
            var w = width + 2f * pad;
            var hgt = height + 2f * pad;
            var gap = at.H * 0.12f;
            // The hint starts 1.15 row heights right of the row's left edge, clamped inside the
            // room, with its width capped at 36% of the room.
            var x = Math.Clamp(at.X0 + at.H * 1.15f, _area.X0, Math.Max(_area.X0, _area.X1 - w));
            var top = at.Y0 - gap;
            // It hangs below the row, unless that would pass the room's bottom; then it goes above
            // the row, capped at the room's top.
            if (top - hgt < _area.Y0) top = Math.Min(at.Y1 + gap + hgt, _area.Y1);
            var frame = new Box(x, top - hgt, x + w, top);

            _hintFor = r;
            // Everything created from here on is hint art; recording the start index lets HideHint
            // remove exactly these objects from Made.
            var first = Made.Count;
            Sheet(frame, LineColour, 8, "hint frame");
            Sheet(frame.Inset(edge, edge), HintBg, 9, "hint");
            var label = Text(frame.Inset(pad, pad), font, TextAlignmentOptions.TopLeft, text, "hint", 10);
            // Unlike Text, the hint turns auto-sizing off and wraps, so its font stays at the size
            // Tall measured with.
            var s = Math.Abs(ScaleIn(label.rectTransform));
            if (s < 0.0001f) s = 1f;
            label.enableAutoSizing = false;
            label.fontSize = font / s;
            label.enableWordWrapping = true;
            label.overflowMode = TextOverflowModes.Overflow;
            for (var i = first; i < Made.Count; i++) HintArt.Add(Made[i]);

            if (!_hintSaid)
            {
                _hintSaid = true;
                Plugin.L.LogInfo($"organizer: a hint shown (once) for {r.E.Kind}: {w:0}x{hgt:0} units at {frame.X0:0},{frame.Y0:0}, font {font:0.#}, " +
                                 $"the room {_area.X0:0},{_area.Y0:0} to {_area.X1:0},{_area.Y1:0}");
            }
        }
        catch (Exception ex)
        {
            if (_errors++ < 10) Plugin.L.LogWarning($"organizer: a hint: {ex.Message}");
        }
    }

    /// <summary>
    /// Hint objects are removed from Made as well as destroyed, so Clear does not handle them
    /// twice.
    /// </summary>
    private static void HideHint()
    {
        foreach (var go in HintArt)
        {
            if (go == null) continue;
            Made.Remove(go);
            UnityEngine.Object.Destroy(go);
        }
        HintArt.Clear();
        _hintFor = null;
    }

    /// <summary>
    /// Measure with empty text is called only to make sure the hidden measuring text exists.
    /// </summary>
    private static float Tall(string rich, float font, float width)
    {
        try
        {
            Measure("", font);
            var s = Math.Abs(ScaleIn(_measure!.rectTransform));
            if (s < 0.0001f) s = 1f;
            _measure.enableWordWrapping = true;
            // Measures height with wrapping at the given width, then turns wrapping back off for
            // later width measurements; the height gets 4% extra.
            var h = _measure.GetPreferredValues(rich, width / s, 100000f).y * s;
            _measure.enableWordWrapping = false;
            if (h > 0f && !float.IsNaN(h)) return h * 1.04f;
        }
        catch (Exception ex)
        {
            if (_errors++ < 10) Plugin.L.LogWarning($"organizer: a hint not measured: {ex.Message}");
        }
        // Fallback: each line counts one row plus one per full width its estimated length fills,
        // at 1.3 font sizes per row.
        return rich.Split('\n').Sum(l => 1 + (int)(Words.Plain(l).Length * font * 0.6f / Math.Max(width, 1f))) * font * 1.3f;
    }

    private static void Paint(RowArt r)
    {
        // Colour precedence is worn over favourite over plain, each with a lit variant.
        var fav = Settings.IsFavourite(r.E.Kind);
        if (r.Bg != null)
            r.Bg.color = r.E.On ? (r.Lit ? InUseLit : InUseBg) : fav ? (r.Lit ? FavLit : FavBg) : r.Lit ? RowLit : RowBg;
        if (r.Info != null)
        {
            r.Info.enabled = r.Lit;
            r.Info.color = r.LitIcon ? InfoLit : InfoBg;
        }
        if (r.InfoMark != null) r.InfoMark.enabled = r.Lit;
        if (r.Edge != null)
        {
            // The left edge bar shows only for favourites and worn boosters, in the worn colour
            // when worn.
            r.Edge.enabled = fav || r.E.On;
            r.Edge.color = r.E.On ? Blood : Gold;
        }
        if (r.Star != null)
        {
            r.Star.sprite = Art.Star(fav);
            r.Star.color = r.E.On
                ? (r.LitStar ? StarRedLit : StarRed)
                : r.LitStar ? (fav ? Art.Hex("#FFE08A", 1f) : Color.white) : fav ? Gold : StarOff;
        }
        if (r.DropBg != null)
        {
            // Only the row whose id matches _armed shows CONFIRM.
            var armed = _armed != 0 && _armed == r.E.Id;
            r.DropBg.color = armed ? DropArmed : r.LitDrop ? DropLit : DropBg;
            if (r.DropText != null)
                r.DropText.text = armed ? $"<b><color={White}>CONFIRM</color></b>" : "<color=" + (r.LitDrop ? White : "#E8A0A0") + ">DROP</color>";
        }
    }

    private static void Empty(Box g, int all)
    {
        var name = Category(_category).ToLowerInvariant();
        // Favourites view with boosters in the category explains how favourites are made;
        // otherwise the message depends on whether all boosters are unlocked.
        var text = _view == View.Favourites && all > 0
            ? $"<color={White}>No favourites among the {name} boosters yet.</color>\n<color={Soft}>In ALL, press a booster's star: it is a favourite, here and first.</color>"
            : Settings.All.On
                ? $"<color={White}>No {name} boosters.</color>"
                : $"<color={White}>You have no {name} boosters.</color>\n<color={Soft}>The game gives you them after expeditions. With All boosters unlocked on (Settings > MELRAVEL'S MODS > Boosters) every booster of the game is here.</color>";
        Text(new Box(g.X0, g.Cy - g.H * 0.2f, g.X1, g.Cy + g.H * 0.2f), g.H * 0.045f, TextAlignmentOptions.Center, text, "empty").enableWordWrapping = true;
    }

    private static void Foot(Box b)
    {
        _keys = Text(b, b.H * 0.5f, TextAlignmentOptions.MidlineLeft, KeysText(), "keys");
    }

    /// <summary>
    /// The text depends on _pad; Device rewrites _keys when the device changes.
    /// </summary>
    private static string KeysText()
        => $"<color={Grey}>" + (_pad
            ? $"{Face(InputControlType.Action1)} on a booster: put on, again: take off     {Face(InputControlType.Action4)}: favourite     " +
              $"LB RB: category     {Face(InputControlType.Action3)}: favourites / all     {Face(InputControlType.Action2)}: close"
            : "Click a booster: put on, again: take off     Its star or F: favourite     Q E: category     Tab: favourites / all     Esc: close") + "</color>";

    /// <summary>
    /// A controller button's name: PadAssist's when it is loaded, else an Xbox controller's.
    /// </summary>
    private static string Face(InputControlType c)
    {
        // The lookup runs once per session; the method is then called with 0 and the button, and
        // only a non-empty string is used.
        try
        {
            if (!_shortLooked)
            {
                _shortLooked = true;
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (assembly.GetName().Name != "PadAssist") continue;
                    _short = assembly.GetType("PadAssist.Buttons")?.GetMethod("Short", new[] { typeof(int), typeof(InputControlType) });
                    break;
                }
                Plugin.L.LogInfo($"organizer: controller buttons named {(_short != null ? "as PadAssist names them" : "as an Xbox controller's (no PadAssist)")}");
            }
            if (_short != null && _short.Invoke(null, new object[] { 0, c }) is string { Length: > 0 } named)
                return named;
        }
        catch (Exception ex)
        {
            // InnerException is logged when present, since Invoke wraps the called method's
            // exceptions.
            if (_errors++ < 10) Plugin.L.LogWarning($"organizer: a button's name from PadAssist: {(ex.InnerException ?? ex).Message}");
        }
        // Fallback letters for the four face buttons, otherwise the enum name.
        return c switch
        {
            InputControlType.Action1 => "A",
            InputControlType.Action2 => "B",
            InputControlType.Action3 => "X",
            InputControlType.Action4 => "Y",
            _ => c.ToString(),
        };
    }

    /// <summary>
    /// Returns false when there is no usable source icon, when neither background nor picture
    /// exists, or when drawing throws; the row then has no icon area.
    /// </summary>
    private static bool Icon(Entry e, float cx, float cy, float size)
    {
        var src = _iconLike;
        if (src == null || src.WasCollected) return false;
        try
        {
            var back = Background(src, e.Category);
            var picture = Picture(src, e.Category, e.Effect);
            if (back == null && picture == null) return false;
            // The picture is placed with the game icon's measured offset and relative size, scaled
            // to this icon's size.
            var (scale, dx, dy, materials) = Layout(src);
            if (back != null)
                IconPart(back, cx, cy, size, Alpha(src.m_activeBackgroundAlpha), materials.Item1, 4, "icon back");
            if (picture != null)
                IconPart(picture, cx + dx * size, cy + dy * size, size * scale, Alpha(src.m_activeForegroundAlpha), materials.Item2, 5, "icon");
            return true;
        }
        catch (Exception ex)
        {
            if (_errors++ < 10) Plugin.L.LogWarning($"organizer: a booster icon: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Alphas at or below 0.05 or above 1 are treated as fully opaque.
    /// </summary>
    private static float Alpha(float a) => a > 0.05f && a <= 1f ? a : 1f;

    private static void IconPart(Sprite sprite, float cx, float cy, float size, float alpha, Material? material, int order, string name)
    {
        var r = Art.Renderer(_plane!, "Boosters organizer " + name, sprite, new Color(1f, 1f, 1f, alpha), _layer, _sortLayer, _order + order);
        Made.Add(r.gameObject);
        if (material != null) r.sharedMaterial = material;
        // The sprite is scaled uniformly so its height equals size in plane units.
        var tall = sprite.bounds.m_Extents.y * 2f;
        var s = tall > 0.0001f ? size / tall : 1f;
        r.transform.localPosition = new Vector3(cx, cy, _z);
        r.transform.localScale = new Vector3(s, s, 1f);
    }

    /// <summary>
    /// Muted uses the basic background and Bold the advanced one; every other category gets the
    /// specialized background.
    /// </summary>
    private static Sprite Background(CM_BoosterIcon i, BoosterImplantCategory c)
        => c switch
        {
            BoosterImplantCategory.Muted => i.m_basicBackground,
            BoosterImplantCategory.Bold => i.m_advancedBackground,
            _ => i.m_specializedBackground,
        };

    /// <summary>
    /// Takes the first pair whose effect matches, preferring its category sprite over its basic
    /// one; null when no pair matches.
    /// </summary>
    private static Sprite? Picture(CM_BoosterIcon i, BoosterImplantCategory c, BoosterEffectCategory fx)
    {
        var pairs = i.m_spriteEffectPairs;
        for (var n = 0; pairs is not null && n < pairs.Length; n++)
        {
            var pair = pairs[n];
            if (pair is null || pair.BoosterEffectCategory != fx) continue;
            var sprite = pair.GetSprite(c);
            return sprite != null ? sprite : pair.BasicSprite;
        }
        return null;
    }

    /// <summary>
    /// How the game's icon lays its picture over its background (size and offset) and the materials both use, measured once.
    /// </summary>
    private static (float, float, float, (Material?, Material?)) Layout(CM_BoosterIcon src)
    {
        // The cached layout is reused while its background material still exists; otherwise it is
        // measured again.
        if (_laidOut && _layout.Item4.Item1 != null && !_layout.Item4.Item1.WasCollected) return _layout;

        var scale = 1f;
        var dx = 0f;
        var dy = 0f;
        Material? backMaterial = null;
        Material? pictureMaterial = null;
        var said = "the same size (none shown to measure)";
        try
        {
            var back = src.m_iconBackgroundRenderer != null ? src.m_iconBackgroundRenderer.Sprite : null;
            var picture = src.m_iconForegroundRenderer != null ? src.m_iconForegroundRenderer.Sprite : null;
            backMaterial = back != null ? back.sharedMaterial : null;
            pictureMaterial = picture != null ? picture.sharedMaterial : null;
            // Measurement needs both renderers with sprites and the background active in the
            // hierarchy; otherwise the defaults of full size and no offset are kept.
            if (back != null && picture != null && back.gameObject.activeInHierarchy && back.sprite != null && picture.sprite != null)
            {
                var bb = back.bounds;
                var pb = picture.bounds;
                var bh = bb.m_Extents.y * 2f;
                var ph = pb.m_Extents.y * 2f;
                if (bh > 0.0001f && ph > 0.0001f)
                {
                    // Picture height over background height, clamped from 0.2 to 1.5; a background
                    // 2 tall and a picture 1.6 tall give 0.8.
                    scale = Math.Clamp(ph / bh, 0.2f, 1.5f);
                    var bc = _plane!.InverseTransformPoint(bb.m_Center);
                    var pc = _plane.InverseTransformPoint(pb.m_Center);
                    // Offsets are divided by the background's height in plane units, so they
                    // become fractions of the icon size, clamped to plus or minus 0.5.
                    var unit = Math.Abs(_plane.InverseTransformVector(new Vector3(0f, bh, 0f)).y);
                    if (unit > 0.0001f)
                    {
                        dx = Math.Clamp((pc.x - bc.x) / unit, -0.5f, 0.5f);
                        dy = Math.Clamp((pc.y - bc.y) / unit, -0.5f, 0.5f);
                    }
                    said = $"measured on {src.name}: picture {scale:0.00} of the background, offset {dx:0.00},{dy:0.00}";
                }
            }
        }
        catch (Exception ex)
        {
            said = "not measured: " + ex.Message;
        }

        _layout = (scale, dx, dy, (backMaterial, pictureMaterial));
        _laidOut = true;
        if (!_iconSaid)
        {
            _iconSaid = true;
            Plugin.L.LogInfo($"organizer: booster icons from the game's sprites, {said}; materials {backMaterial?.name ?? "none"} / {pictureMaterial?.name ?? "none"}");
        }
        return _layout;
    }

    /// <summary>
    /// A booster icon of the game to copy sprites from, one that is shown first.
    /// </summary>
    private static CM_BoosterIcon? IconSource(CM_PlayerLobbyBar bar)
    {
        CM_BoosterIcon? first = null;
        try
        {
            // FindObjectsOfTypeAll also returns inactive objects, so icons that are usable but not
            // shown are found too.
            var found = Resources.FindObjectsOfTypeAll(Il2CppType.Of<CM_BoosterIcon>());
            for (var n = 0; found is not null && n < found.Length; n++)
            {
                var icon = found[n] != null ? found[n].TryCast<CM_BoosterIcon>() : null;
                if (icon == null || icon.m_basicBackground == null || icon.m_spriteEffectPairs is null) continue;
                first ??= icon;
                var back = icon.m_iconBackgroundRenderer != null ? icon.m_iconBackgroundRenderer.Sprite : null;
                // An icon whose background renderer is active and has a sprite is returned at
                // once; otherwise the first usable icon is kept.
                if (back != null && back.gameObject.activeInHierarchy && back.sprite != null) return icon;
            }
        }
        catch (Exception ex)
        {
            if (_errors++ < 10) Plugin.L.LogWarning($"organizer: no booster icon found: {ex.Message}");
        }
        return first;
    }

    private static TextMeshPro Text(Box b, float font, TextAlignmentOptions align, string text, string name, int order = 6)
    {
        var t = Art.Text(_upper!, _plane!, "Boosters organizer " + name, _layer, _sortLayer, _order + order);
        Made.Add(t.gameObject);
        var rt = t.rectTransform;
        // The rect size and fonts are divided by the text's scale in plane units, so the box and
        // font arguments stay in plane units.
        var s = Math.Abs(ScaleIn(rt));
        if (s < 0.0001f) s = 1f;
        var middle = new Vector2(0.5f, 0.5f);
        rt.anchorMax = middle;
        rt.anchorMin = middle;
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(b.W / s, b.H / s);
        rt.localPosition = new Vector3(b.Cx, b.Cy, _z);
        // Auto-sizing may shrink text to 65% of the font before it is cut with an ellipsis.
        t.enableAutoSizing = true;
        t.fontSizeMax = font / s;
        t.fontSizeMin = font * 0.65f / s;
        t.fontSize = font / s;
        t.enableWordWrapping = false;
        t.overflowMode = TextOverflowModes.Ellipsis;
        t.alignment = align;
        t.text = text;
        return t;
    }

    /// <summary>
    /// Plane units covered by one local unit of t along y; a text scaled to 0.1 of the plane gives
    /// 0.1, so a 5-unit font becomes fontSize 50.
    /// </summary>
    private static float ScaleIn(Transform t)
    {
        var zero = _plane!.InverseTransformPoint(t.TransformPoint(new Vector3(0f, 0f, 0f)));
        return _plane.InverseTransformPoint(t.TransformPoint(new Vector3(0f, 1f, 0f))).y - zero.y;
    }

    private static SpriteRenderer Sheet(Box b, Color colour, int order, string name)
    {
        var r = Art.Renderer(_plane!, "Boosters organizer " + name, Art.Sheet(), colour, _layer, _sortLayer, _order + order);
        Made.Add(r.gameObject);
        // Sliced drawing sizes the sprite to the box without scaling the transform.
        r.drawMode = SpriteDrawMode.Sliced;
        r.size = new Vector2(b.W, b.H);
        r.transform.localPosition = new Vector3(b.Cx, b.Cy, _z);
        return r;
    }

    private static SpriteRenderer Bar(Box b, Color colour, int order, string name)
    {
        // A scaled dot sprite gives a solid bar exactly the size of the box.
        var r = Art.Renderer(_plane!, "Boosters organizer " + name, Art.Dot(), colour, _layer, _sortLayer, _order + order);
        Made.Add(r.gameObject);
        r.transform.localPosition = new Vector3(b.Cx, b.Cy, _z);
        r.transform.localScale = new Vector3(b.W, b.H, 1f);
        return r;
    }

    private static SpriteRenderer Badge(Sprite sprite, float cx, float cy, float size, Color colour, int order, string name)
    {
        var r = Art.Renderer(_plane!, "Boosters organizer " + name, sprite, colour, _layer, _sortLayer, _order + order);
        Made.Add(r.gameObject);
        r.transform.localPosition = new Vector3(cx, cy, _z);
        r.transform.localScale = new Vector3(size, size, 1f);
        return r;
    }

    private static SpriteRenderer Star(float cx, float cy, float size)
    {
        var r = Art.Renderer(_plane!, "Boosters organizer star", Art.Star(false), StarOff, _layer, _sortLayer, _order + 4);
        Made.Add(r.gameObject);
        r.transform.localPosition = new Vector3(cx, cy, _z);
        r.transform.localScale = new Vector3(size, size, 1f);
        return r;
    }

    /// <summary>
    /// A button made from a copy of the popup's X, with its art hidden and its collider set to the box.
    /// </summary>
    private static CM_Item? Clickable(Box b, Action press, Action<bool> lit, string name, bool quiet = false)
    {
        // The clone sits next to the X, under the same parent, so the game's cursor handles it
        // like the X.
        var go = UnityEngine.Object.Instantiate(_close!.gameObject, _close.transform.parent);
        go.name = "Boosters organizer " + name + " button";
        Made.Add(go);
        // Every renderer of the copy is hidden, leaving only an invisible hit area over the page's
        // art.
        foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            r.enabled = false;

        var item = go.GetComponent<CM_Item>();
        var collider = go.GetComponent<BoxCollider2D>() ?? go.GetComponentInChildren<BoxCollider2D>(true);
        // Without a button or collider the copy is deactivated and no Hit is added; a row's Body
        // is then null.
        if (item == null || collider == null)
        {
            go.SetActive(false);
            return null;
        }

        // A fresh press event replaces the one copied from the X, and the press is routed through
        // Pressed instead.
        item.m_onBtnPress = new UnityEngine.Events.UnityEvent();
        item.OnBtnPressCallback += DelegateSupport.ConvertDelegate<Il2CppSystem.Action<int>>(new Action<int>(_ => Pressed(press)));
        if (quiet) item.m_hoverSound = false;
        try
        {
            // The tooltip is turned off only when the copy had it on.
            var tip = item.m_tooltipInfo;
            if (tip is not null && tip.UseTooptip)
            {
                tip.UseTooptip = false;
                item.m_tooltipInfo = tip;
            }
        }
        catch { }

        // The button is placed at the box's centre with the X's own depth; the collider's size and
        // offset come from the box corners expressed in the collider's local space.
        var at = go.transform.parent.InverseTransformPoint(_plane!.TransformPoint(new Vector3(b.Cx, b.Cy, _z)));
        go.transform.localPosition = new Vector3(at.x, at.y, _close.transform.localPosition.z);
        var ct = collider.transform;
        var p0 = ct.InverseTransformPoint(_plane.TransformPoint(new Vector3(b.X0, b.Y0, _z)));
        var p1 = ct.InverseTransformPoint(_plane.TransformPoint(new Vector3(b.X1, b.Y1, _z)));
        collider.size = new Vector2(Math.Abs(p1.x - p0.x), Math.Abs(p1.y - p0.y));
        collider.offset = new Vector2((p0.x + p1.x) * 0.5f, (p0.y + p1.y) * 0.5f);
        collider.enabled = true;
        Hits.Add(new Hit { Item = item, Lit = lit, Name = name });
        return item;
    }

    /// <summary>
    /// Ignores presses that arrive after the page closed; exceptions are logged within the shared
    /// limit.
    /// </summary>
    private static void Pressed(Action press)
    {
        try
        {
            if (IsOpen) press();
        }
        catch (Exception ex)
        {
            if (_errors++ < 10) Plugin.L.LogError($"organizer: a press: {ex}");
        }
    }

    /// <summary>
    /// Runs nothing while closed. When our popup is no longer the shown one, Closed resets state;
    /// otherwise hover, DROP timeout, device and keys are handled in that order.
    /// </summary>
    public static void Update()
    {
        if (_popup is null) return;
        if (!Showing(out _))
        {
            Closed();
            return;
        }
        if (Time.frameCount == _openedFrame) return;
        try
        {
            Hover();
            Disarm();
            Device();
            Keys();
        }
        catch (Exception ex)
        {
            if (_errors++ < 10) Plugin.L.LogError($"organizer: {ex}");
        }
    }

    private static void Hover()
    {
        // Only changes of the button's hover flag reach the Lit callbacks, so art is repainted on
        // edges, not every frame.
        for (var i = 0; i < Hits.Count; i++)
        {
            var hit = Hits[i];
            var on = hit.Item != null && !hit.Item.WasCollected && hit.Item.m_isHovering;
            if (on == hit.Was) continue;
            hit.Was = on;
            if (on && !_hoverSaid)
            {
                _hoverSaid = true;
                Plugin.L.LogInfo("organizer: the game's cursor is on the page (a row or tab lit)");
            }
            hit.Lit?.Invoke(on);
        }
    }

    private static void Disarm()
    {
        // Once the armed time passes, every row with DROP is repainted back to DROP.
        if (_armed == 0 || Time.unscaledTime < _armedUntil) return;
        _armed = 0;
        foreach (var r in Rows)
            if (r.DropBg != null) Paint(r);
    }

    /// <summary>
    /// Switches the key line between the controller's buttons and the keyboard's, by what was used last.
    /// </summary>
    private static void Device()
    {
        // A pad press selects controller keys and any key, click or scroll selects keyboard keys;
        // frames without input leave the choice as it is.
        var pad = PadPressedNow();
        var other = !pad && (Input.anyKeyDown || Input.GetMouseButtonDown(0) || Math.Abs(Input.mouseScrollDelta.y) > 0.1f);
        if (!pad && !other) return;
        if (pad == _pad) return;
        _pad = pad;
        if (_keys != null) _keys.text = KeysText();
    }

    private static bool PadPressedNow()
    {
        try
        {
            var devices = InputManager.Devices;
            for (var i = 0; devices is not null && i < devices.Count; i++)
            {
                var d = devices[i];
                // A readable device counts as pressed by any button pressed this frame, by Action1
                // held, or by a stick past half its range.
                if (!Reads(d)) continue;
                if (d.AnyButtonWasPressed || d.Action1.IsPressed || Math.Abs(d.LeftStickX.Value) > 0.5f || Math.Abs(d.LeftStickY.Value) > 0.5f)
                    return true;
            }
        }
        catch { }
        return false;
    }

    private static void Keys()
    {
        var category = -1;
        var step = 0;
        var turn = 0;
        var close = Input.GetKeyDown(KeyCode.Escape);
        var view = Input.GetKeyDown(KeyCode.Tab);
        var mark = Input.GetKeyDown(KeyCode.F);
        if (Input.GetKeyDown(KeyCode.Q)) step = -1;
        if (Input.GetKeyDown(KeyCode.E)) step = 1;
        if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Keypad1)) category = 0;
        if (Input.GetKeyDown(KeyCode.Alpha2) || Input.GetKeyDown(KeyCode.Keypad2)) category = 1;
        if (Input.GetKeyDown(KeyCode.Alpha3) || Input.GetKeyDown(KeyCode.Keypad3)) category = 2;
        if (Input.GetKeyDown(KeyCode.PageUp)) turn = -1;
        if (Input.GetKeyDown(KeyCode.PageDown)) turn = 1;
        var scroll = Input.mouseScrollDelta.y;
        // Scrolling up turns a page back and down turns it on, overriding the page keys read
        // above.
        if (scroll > 0.1f) turn = -1;
        else if (scroll < -0.1f) turn = 1;

        var devices = InputManager.Devices;
        for (var i = 0; devices is not null && i < devices.Count; i++)
        {
            var d = devices[i];
            if (!Reads(d)) continue;
            if (d.Action2.WasPressed) close = true;
            if (d.Action3.WasPressed) view = true;
            if (d.Action4.WasPressed) mark = true;
            // Readable pads add their own presses to the keyboard's, with bumpers stepping
            // categories and triggers turning pages.
            if (d.LeftBumper.WasPressed) step = -1;
            if (d.RightBumper.WasPressed) step = 1;
            if (d.LeftTrigger.WasPressed) turn = -1;
            if (d.RightTrigger.WasPressed) turn = 1;
        }

        // At most one action runs per frame, in the order close, category, view, favourite, page.
        if (close)
        {
            GlobalPopupMessageManager.HidePopup();
            return;
        }
        // Digit keys win over stepping; a step wraps around three categories, so Q on category 0
        // gives (0 - 1 + 3) % 3 = 2.
        if (category < 0 && step != 0) category = (_category + step + 3) % 3;
        if (category >= 0 && category != _category)
        {
            SetCategory(category);
            return;
        }
        if (view)
        {
            SetView(_view == View.Favourites ? View.All : View.Favourites);
            return;
        }
        if (mark)
        {
            // F acts on the first row in Rows that has any part lit; nothing happens when none is
            // lit.
            var lit = Rows.FirstOrDefault(x => x.Lit);
            if (lit != null) Mark(lit);
            return;
        }
        if (turn != 0 && _pages > 1) Turn(turn);
    }

    /// <summary>
    /// Puts a booster on, or takes it off when it is on.
    /// </summary>
    private static void Wear(Entry e)
    {
        var what = Words.Plain(e.Name + " " + e.Body);
        if (_for != null)
        {
            // For another player, id 0 asks the callback to take off what is worn in that
            // category.
            _for.Wear((int)e.Category, e.On ? 0u : e.Id);
            Plugin.L.LogInfo($"organizer: {what} {(e.On ? "taken off" : "put on")} for {_for.Name}");
        }
        else if (e.On)
        {
            PersistentInventoryManager.UnPrepareBoosterImplant(e.Category);
            Plugin.L.LogInfo($"organizer: {what} taken off");
        }
        else
        {
            PersistentInventoryManager.PrepareBoosterImplantForInjection(e.Id);
            Plugin.L.LogInfo($"organizer: {what} put on{(e.Mine ? "" : " (your own)")}");
        }
        // Touching a new booster marks it seen at once; Fill then rebuilds, so On states and
        // colours reflect the change.
        if (e.New) Touch(e.Id);
        _changes++;
        Fill();
    }

    private static void Mark(RowArt r)
    {
        // The favourite belongs to the kind, so every row of the same kind is repainted; the list
        // is not rebuilt, and rows keep their places until the next Fill.
        var fav = Settings.ToggleFavourite(r.E.Kind);
        _changes++;
        foreach (var row in Rows)
            if (row.E.Kind == r.E.Kind) Paint(row);
        // Tabs are repainted because the favourites label recounts favourites.
        foreach (var tab in TabArts)
            PaintTab(tab);
        Plugin.L.LogInfo($"organizer: {Words.Plain(r.E.Name + " " + r.E.Body)} {(fav ? "is a favourite" : "is no longer a favourite")}");
    }

    /// <summary>
    /// Drops one of your own boosters: the first press arms DROP for a few seconds, the second drops.
    /// </summary>
    private static void Drop(RowArt r)
    {
        var e = r.E;
        // The same conditions as the DROP button's creation are checked again here.
        if (_for != null || e.Mine || Settings.All.On) return;
        // A press on another booster, or after the time ran out, arms this one instead of dropping
        // and repaints all DROP buttons.
        if (_armed != e.Id || Time.unscaledTime >= _armedUntil)
        {
            _armed = e.Id;
            _armedUntil = Time.unscaledTime + ArmedFor;
            foreach (var row in Rows)
                if (row.DropBg != null) Paint(row);
            return;
        }
        _armed = 0;
        // A worn booster is taken off before it is dropped.
        if (e.On) PersistentInventoryManager.UnPrepareBoosterImplant(e.Category);
        PersistentInventoryManager.DropBoosterImplant(e.Id);
        Seen.Remove(e.Id);
        _changes++;
        Plugin.L.LogInfo($"organizer: {Words.Plain(e.Name + " " + e.Body)} dropped (your own, DROP twice)");
        Fill();
    }

    private static void Touch(uint id)
    {
        try
        {
            // Failures are logged, and the id leaves Seen either way, so it is not retried on
            // close.
            PersistentInventoryManager.TouchBoosterImplant(id);
        }
        catch (Exception ex)
        {
            if (_errors++ < 10) Plugin.L.LogWarning($"organizer: a booster not marked seen: {ex.Message}");
        }
        Seen.Remove(id);
    }

    /// <summary>
    /// layer is always set, even while closed, because Open uses it to detect another popup.
    /// </summary>
    private static bool Showing(out GlobalPopupMessageGuiLayer layer)
    {
        layer = GuiManager.GlobalPopupMessageLayer;
        if (_popup is null) return false;
        var shown = layer is not null ? layer.Popup : null;
        // True only while our popup is active in the hierarchy and is the one the layer shows.
        return _popup != null && _popup.gameObject.activeInHierarchy && shown != null && shown.Pointer == _popup.Pointer;
    }

    /// <summary>
    /// The popup was closed: the new boosters shown are marked seen.
    /// </summary>
    private static void Closed()
    {
        // Made is emptied without destroying its objects, and _changes is not reset here but in
        // Open.
        _popup = null;
        _bar = null;
        _for = null;
        _keys = null;
        _armed = 0;
        Made.Clear();
        Hits.Clear();
        Rows.Clear();
        TabArts.Clear();
        var seen = Seen.Count;
        // A copy is iterated because Touch removes ids from Seen; seen keeps the count taken
        // before.
        foreach (var id in Seen.ToList())
            Touch(id);
        Plugin.L.LogInfo($"organizer: closed ({_changes} changes{(seen > 0 ? $", {seen} new boosters seen" : "")})");
    }

    /// <summary>
    /// One booster as the page shows it, built by Entries from an inventory item.
    /// </summary>
    private sealed class Entry
    {
        public string Kind;
        public string Name;
        public string Body;
        /// <summary>
        /// Each part is its shown text, its kind, which picks the box colour, and the words shown
        /// in its hint.
        /// </summary>
        public List<(string, Words.Part, string)> Parts;
        public uint Id;
        /// <summary>
        /// Entries that IsMine never count as New, show no uses and cannot be dropped.
        /// </summary>
        public bool Mine;
        public bool On;
        public bool New;
        public bool Unending;
        public int Uses;
        /// <summary>
        /// Sorts entries of the same body text, higher worth first.
        /// </summary>
        public float Worth;
        public BoosterImplantCategory Category;
        public BoosterEffectCategory Effect;
    }

    /// <summary>
    /// A heading when E is null, otherwise one booster row.
    /// </summary>
    private sealed class Cell
    {
        public string Head;
        public int HeadCount;
        /// <summary>
        /// Set on a heading repeated at a page or column break; it adds "(more)" to the heading.
        /// </summary>
        public bool More;
        public Entry? E;
    }

    private sealed class Hit
    {
        public CM_Item Item;
        public Action<bool> Lit;
        /// <summary>
        /// Hover state seen in the previous Update, for edge detection in Hover.
        /// </summary>
        public bool Was;
        public string Name;
    }

    private sealed class RowArt
    {
        public Entry E;
        public SpriteRenderer? Bg;
        public SpriteRenderer? Edge;
        public SpriteRenderer? Star;
        public SpriteRenderer? DropBg;
        public SpriteRenderer? Info;
        public SpriteRenderer? InfoMark;
        /// <summary>
        /// The body's button, matched by pointer in FirstRow to find the worn row.
        /// </summary>
        public CM_Item? Body;
        public Box At;
        public TextMeshPro? DropText;
        public bool LitBody;
        public bool LitStar;
        public bool LitDrop;
        public bool LitIcon;
        /// <summary>
        /// Lit when any of its four areas is hovered; Paint and the F key use it.
        /// </summary>
        public bool Lit => LitBody || LitStar || LitDrop || LitIcon;
    }

    private sealed class TabArt
    {
        public SpriteRenderer? Bg;
        public SpriteRenderer? Under;
        public TextMeshPro? Text;
        public Func<string> Label;
        public bool On;
        public bool Lit;
    }

    internal sealed class Someone
    {
        public string Name;
        /// <summary>
        /// Takes a category index and returns the worn instance id, 0 for none.
        /// </summary>
        public Func<int, uint> Wears;
        /// <summary>
        /// Takes a category index and an instance id; Wear passes 0 to take the booster off.
        /// </summary>
        public Action<int, uint> Wear;
        /// <summary>
        /// When set, only this device drives the page.
        /// </summary>
        public InputDevice? Pad;
    }

    /// <summary>
    /// Corners in plane units; the constructor orders them, so X0 &lt;= X1 and Y0 &lt;= Y1 always
    /// hold.
    /// </summary>
    private readonly struct Box
    {
        public readonly float X0;
        public readonly float Y0;
        public readonly float X1;
        public readonly float Y1;

        public Box(float x0, float y0, float x1, float y1)
        {
            X0 = Math.Min(x0, x1);
            Y0 = Math.Min(y0, y1);
            X1 = Math.Max(x0, x1);
            Y1 = Math.Max(y0, y1);
        }

        public float W => X1 - X0;
        public float H => Y1 - Y0;
        public float Cx => (X0 + X1) * 0.5f;
        public float Cy => (Y0 + Y1) * 0.5f;

        /// <summary>
        /// The smallest box containing both boxes.
        /// </summary>
        public Box With(Box o) => new(Math.Min(X0, o.X0), Math.Min(Y0, o.Y0), Math.Max(X1, o.X1), Math.Max(Y1, o.Y1));

        /// <summary>
        /// Negative amounts grow the box. Insetting past its middle swaps the corners through the
        /// constructor, so a box 10 wide inset by 6 each side becomes 2 wide, not negative.
        /// </summary>
        public Box Inset(float dx, float dy) => new(X0 + dx, Y0 + dy, X1 - dx, Y1 - dy);
    }

    /// <summary>
    /// The page opens in place of the game's booster list on the local player's own bar; if it cannot, the game's list runs.
    /// </summary>
    [HarmonyPatch(typeof(CM_PlayerLobbyBar), "ShowBoosterImplantSelect", new[] { typeof(BoosterImplantCategory), typeof(int) })]
    private static class Instead
    {
        // Returning false skips the game's method. Bars of other players, and failures to open,
        // leave the game's list to run.
        private static bool Prefix(CM_PlayerLobbyBar __instance, BoosterImplantCategory category)
        {
            try
            {
                if (!Own(__instance)) return true;
                // While the page is already open, the game's list is suppressed.
                if (IsOpen) return false;
                __instance.HidePopup();
                if (!Open(__instance, (int)category, null)) return true;
                if (!_insteadSaid)
                {
                    _insteadSaid = true;
                    Plugin.L.LogInfo("organizer: the booster page opened in place of the game's booster list");
                }
                return false;
            }
            catch (Exception ex)
            {
                if (_errors++ < 10) Plugin.L.LogError($"organizer: the page in place of the list: {ex}");
                // After an exception, the game's list runs only if the page did not open.
                return !IsOpen;
            }
        }
    }

    /// <summary>
    /// The two views; FirstView chooses the one to start with and Tab or Action3 toggles between
    /// them.
    /// </summary>
    private enum View
    {
        Favourites,
        All,
    }
}
