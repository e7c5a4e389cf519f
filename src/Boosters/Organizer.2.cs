using BepInEx.Logging;
using CellMenu;
using GameData;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SNetwork;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Boosters;

/// <summary>
/// The booster organizer: the game's global popup filled with category tabs, a favourites view, starred rows and
/// paging, in place of the game's booster list. Mouse, keyboard and controller steer it.
/// </summary>
internal static class Organizer
{
    private const int RowsPerColumn = 24;
    private const int Columns = 3;
    private const int BigRows = 9;
    private const float ArmedFor = 4f;
    private const float MaxScale = 1.5f;

    private const string White = "#FFFFFF";
    private const string Grey = "#8A9099";
    private const string Soft = "#AEB5BD";
    private const string InUse = "#6EC6FF";
    private const string GoldText = "#FFC83D";
    private const string NewText = "#FFA500";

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
    private static readonly Color OnEdge = Art.Hex("#6EC6FF", 1f);
    private static readonly Color DropBg = Art.Hex("#3A1F22", 0.97f);
    private static readonly Color DropLit = Art.Hex("#5A2A2F", 0.98f);
    private static readonly Color DropArmed = Art.Hex("#B3261E", 1f);

    private static CM_GlobalPopup _popup;
    private static CM_PlayerLobbyBar _bar;
    private static Someone _for;

    private static CM_Item _close;
    // The game's booster icon whose sprites and materials the rows borrow.
    private static CM_BoosterIcon _iconLike;
    private static TextMeshPro _head;
    private static TextMeshPro _upper;
    private static TextMeshPro _lower;
    private static TextMeshPro _keys;
    private static Transform _plane;
    private static Camera _cam;
    private static Box _area;
    private static Box? _xBox;
    private static float _z;
    private static float _armedUntil;
    private static int _layer;
    private static int _sortLayer;
    private static int _order;
    private static int _category;
    private static View _view;
    private static int _page;
    private static int _pages;
    private static int _errors;
    private static int _changes;
    private static int _openedFrame;
    private static uint _armed;

    private static readonly List<GameObject> Made = new List<GameObject>();
    private static readonly List<Hit> Hits = new List<Hit>();
    private static readonly List<RowArt> Rows = new List<RowArt>();
    private static readonly List<TabArt> TabArts = new List<TabArt>();
    private static readonly HashSet<uint> Seen = new HashSet<uint>();
    private static bool _pad;
    private static bool _hoverSaid;
    private static bool _treeSaid;
    private static bool _iconSaid;
    private static bool _insteadSaid;

    /// <summary>
    /// PadAssist's name for a controller button, looked up once by reflection.
    /// </summary>
    private static MethodInfo _short;
    private static bool _shortLooked;

    private static (float scale, float x, float y, (Material back, Material front) parts) _layout;
    private static bool _laidOut;

    /// <summary>Whether the page is up in the game's popup.</summary>
    public static bool IsOpen => (object)_popup != null;

    private static bool Own(CM_PlayerLobbyBar bar)
    {
        SNet_Player player = bar != null ? bar.m_player : null;
        SNet_Player local = SNet.LocalPlayer;
        // The two players are compared by native pointer, not by wrapper object.
        return player != null && local != null && player.Pointer == local.Pointer;
    }

    /// <summary>
    /// Opens the page for someone else's boosters: what they wear and putting one on go through the given callbacks.
    /// </summary>
    internal static bool OpenFor(CM_PlayerLobbyBar bar, int category, Someone who)
    {
        if (bar == null || who == null || who.Wears == null || who.Wear == null) return false;
        if (IsOpen) return false;   // never opens over one already up
        bar.HidePopup();
        bool done = Open(bar, category, who);
        if (done) Plugin.L.LogInfo($"organizer: the booster page opened for {who.Name}{(who.Pad == null ? "" : $" ({who.Pad.Name})")}");
        return done;
    }

    // The bar the page was opened from, while it is open.
    internal static CM_PlayerLobbyBar OpenBar => IsOpen ? _bar : null;

    internal static bool ForSomeone => IsOpen && _for != null;

    internal static bool Holds(Transform t) => IsOpen && _popup != null && t != null && t.IsChildOf(_popup.transform);

    internal static List<Component> Buttons()
    {
        List<Component> a = new List<Component>();
        foreach (Hit h in Hits) if (h.Item != null && !h.Item.WasCollected && h.Item.gameObject.activeInHierarchy) a.Add(h.Item);
        return a;
    }

    internal static Component FirstRow()
    {
        Component fav = null;
        for (int i = 0; i < Hits.Count; i++)
        {
            Hit h = Hits[i];
            if (h.Name != "row" || h.Item == null || h.Item.WasCollected) continue;
            if (fav == null) fav = h.Item;
            // Only body buttons are named "row". Star and drop buttons are skipped.
            int j = Rows.FindIndex(x => x.Body != null && x.Body.Pointer == h.Item.Pointer);
            if (j >= 0 && Rows[j].E.On) return h.Item;
        }
        return fav;
    }

    internal static void CloseNow()
    {
        if (Showing(out _)) GlobalPopupMessageManager.HidePopup();
    }

    // Whether a device steers the page: only the other player's own pad when it was opened for them, otherwise every
    // pad not known as another player's.
    private static bool Reads(InControl.InputDevice d)
    {
        if (d == null) return false;
        if (_for != null && _for.Pad != null) return d.Pointer == _for.Pad.Pointer;
        // An exception from the check lets the pad steer.
        try { return Page.OthersPad == null || !Page.OthersPad(d); }
        catch { return true; }
    }

    // ---- opening ---------------------------------------------------------------------------------------------------

    // Opens the game's popup and fills it with the page; with another popup up, the game's list is left to open.
    private static bool Open(CM_PlayerLobbyBar bar, int category, Someone who)
    {
        try
        {
            if (Showing(out _)) return true;
            GlobalPopupMessageGuiLayer other = GuiManager.GlobalPopupMessageLayer;
            if (other != null && other.Popup != null)
            {
                // Another popup is up: the game's list instead.
                Plugin.L.LogInfo("organizer: another popup is showing; the game's list instead");
                return false;
            }

            CM_GlobalPopup p = GlobalPopupMessageManager.ShowPopup(new PopupMessage
            {
                PopupType = PopupType.OkOnly,
                BlinkInContent = false,
                BlinkTimeInterval = 0f,
                Header = who == null ? "BOOSTERS" : "BOOSTERS: " + who.Name.ToUpperInvariant(),
                UpperText = " ",
                LowerText = " ",
                OnCloseCallback = DelegateSupport.ConvertDelegate<Il2CppSystem.Action>((Action)(() => { })),
            });
            // `other` was read before `ShowPopup`. When the call returns nothing, the popup
            // already on that layer is taken.
            if (p == null && other != null) p = other.Popup;
            if (p == null)
            {
                Plugin.L.LogWarning("organizer: the game's popup didn't open");
                return false;
            }

            _popup = p;
            _bar = bar;
            _for = who;
            // Only categories 0 to 2 exist, the same three as the category tabs.
            _category = Math.Clamp(category, 0, 2);
            _view = FirstView(_category);
            _page = 0;
            _armed = 0u;

            _head = p.m_headerText;
            _upper = p.m_upperText;
            _lower = p.m_lowerText;
            _close = p.m_closeButton;
            if (_head == null || _upper == null || _lower == null || _close == null)
            {
                Plugin.L.LogWarning("organizer: the popup has no texts or no X: closed");
                GlobalPopupMessageManager.HidePopup();
                _popup = null;
                return false;
            }

            _cam = Camera();
            _iconLike = IconSource(bar);
            _changes = 0;
            Seen.Clear();
            _openedFrame = Time.frameCount;
            // The keys line starts out in pad form when a pad is pressed right now. It also keeps
            // a previous pad state, unless the mouse button is held.
            _pad = PadPressedNow() || (_pad && !Input.GetMouseButton(0));

            // `Frame` must come first, because it sets the plane, room, depth, layer and sorting
            // that everything `Fill` makes is placed by.
            Frame();
            Fill();
            return true;
        }
        catch (Exception e)
        {
            // `_errors` is shared by every log site and is never reset here. At most ten errors
            // are logged in all.
            if (_errors++ < 10) Plugin.L.LogError($"organizer: not opened: {e}");
            try { if ((object)_popup != null) GlobalPopupMessageManager.HidePopup(); } catch { }
            _popup = null;
            return false;
        }
    }

    // The view a category falls on first: Favourites when it has any, All otherwise.
    private static View FirstView(int c) => CountOf(c, true) > 0 ? View.Favourites : View.All;

    private static Camera Camera()
    {
        GlobalPopupMessageGuiLayer layer = GuiManager.GlobalPopupMessageLayer;
        CameraController gui = layer != null ? layer.m_guiCamera : null;
        Camera c = gui != null ? gui.m_camera : null;
        if (c != null) return c;
        // This fallback needs `_popup` to be set already. The first enabled camera that draws the
        // popup's layer is used.
        int bit = 1 << _popup.gameObject.layer;
        foreach (Camera k in UnityEngine.Camera.allCameras)
            if (k != null && k.enabled && (k.cullingMask & bit) != 0) return k;
        return UnityEngine.Camera.main;
    }

    // The popup's texts, buttons and X are children of one plane, so positions are worked out against it in its own
    // units. The page's room is what the upper and lower texts cover; the reach with the header and the X, widened a
    // little, decides how far the popup may be scaled up to fill the camera.
    private static void Frame()
    {
        _plane = _upper.transform.parent;
        Box body = RectIn(_upper.rectTransform).With(RectIn(_lower.rectTransform));
        _area = body;
        _z = _upper.transform.localPosition.z;
        _layer = _upper.gameObject.layer;
        MeshRenderer r = _upper.GetComponent<MeshRenderer>();
        _sortLayer = r != null ? r.sortingLayerID : 0;
        _order = r != null ? r.sortingOrder : 0;

        // The texts are emptied, not disabled: their boxes still say where the page goes.
        _upper.text = "";
        _lower.text = "";
        _head.enableWordWrapping = false;
        _head.overflowMode = TextOverflowModes.Overflow;

        Tree();

        // Where the header sits, and the X of the popup, with the X's collider read for the tabs to keep clear of.
        Box head = body.With(RectIn(_head.rectTransform));
        Vector3 o = _plane.InverseTransformPoint(_close.transform.position);
        Box x = head.With(new(o.x, o.y, o.x, o.y));
        // A negative inset widens the box: 3% of the room's width on each side and 4% of its
        // height. For example, a 1000x600 room gains 30 and 24 units per side.
        Box reach = x.Inset(-body.W * 0.03f, -body.H * 0.04f);
        _xBox = null;
        try
        {
            BoxCollider2D c = _close.GetComponent<BoxCollider2D>() ?? _close.GetComponentInChildren<BoxCollider2D>(true);
            if (c != null)
            {
                Bounds b = c.bounds;
                Vector3 lo = _plane.InverseTransformPoint(b.center - b.extents);
                Vector3 hi = _plane.InverseTransformPoint(b.center + b.extents);
                _xBox = new Box(lo.x, lo.y, hi.x, hi.y);
            }
        }
        catch { }

        // The scale-up, and the room read off in pixels for the log.
        (float w, float h) = Px(reach);
        float camW = _cam != null ? _cam.pixelWidth : Screen.width;
        float camH = _cam != null ? _cam.pixelHeight : Screen.height;
        float upScale = 1f;
        if (w > 1f && h > 1f && camW > 1f && camH > 1f)
        {
            // The popup is scaled up to fill at most 95% of the camera's width and 90% of its
            // height, between 1x and 1.5x. For example, a 1200x700 px reach on a 1920x1080 camera
            // gives min(1.52, 1.389) = 1.389.
            upScale = Math.Clamp(Math.Min(camW * 0.95f / w, camH * 0.9f / h), 1f, MaxScale);
            // Up to 2% larger is not worth scaling.
            if (upScale > 1.02f) _popup.transform.localScale *= upScale;
            else upScale = 1f;
        }

        (float aw, float ah) = Px(_area);
        Plugin.L.LogInfo($"organizer: the page's room {_area.W:0}x{_area.H:0} units, {aw:0}x{ah:0} px of the camera's {camW:0}x{camH:0} (screen {Screen.width}x{Screen.height}){(upScale > 1f ? $" (the popup {upScale:0.00} times its size)" : "")}; layer {_layer}, sorting {_sortLayer}/{_order}; {(_iconLike != null ? "icons' sprites from " + _iconLike.name : "no icons")}");
    }

    // Only the first time: what hangs under the popup, its sorting orders and whether a renderer is really on.
    private static void Tree()
    {
        if (_treeSaid) return;
        _treeSaid = true;
        try
        {
            List<string> lines = new List<string>();
            foreach (Renderer r in _popup.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || lines.Count >= 30) continue;
                Transform t = r.transform;
                string path = t.name;
                for (Transform a = t.parent; a != null && a != _popup.transform && path.Length < 120; a = a.parent) path = a.name + "/" + path;
                lines.Add($"{path} [{r.GetIl2CppType().Name}] layer {r.gameObject.layer} sorting {r.sortingLayerID}/{r.sortingOrder} z {t.position.z:0.##}{(r.enabled ? "" : " off")}");
            }
            BoxCollider2D c2 = _close.GetComponentInChildren<BoxCollider2D>(true);
            Plugin.L.LogInfo($"organizer: the popup's parts (once): X {_close.name} [{_close.GetIl2CppType().Name}] under {_close.transform.parent?.name}, " +
                             $"collider {(c2 != null ? $"{c2.size.x:0}x{c2.size.y:0}" : "none")}; texts under {_upper.transform.parent?.name}\n  " + string.Join("\n  ", lines));
        }
        catch (Exception e) { Plugin.L.LogInfo($"organizer: the popup's parts not listed: {e.Message}"); }
    }

    private static Box RectIn(RectTransform r)
    {
        Rect rect = r.rect;
        float minX = rect.xMin, minY = rect.yMin, maxX = rect.xMax, maxY = rect.yMax;
        float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
        (float px, float py)[] corners = { (minX, minY), (minX, maxY), (maxX, minY), (maxX, maxY) };
        foreach ((float px, float py) in corners)
        {
            Vector3 p = _plane.InverseTransformPoint(r.TransformPoint(new Vector3(px, py, 0f)));
            x0 = Math.Min(x0, p.x);
            y0 = Math.Min(y0, p.y);
            x1 = Math.Max(x1, p.x);
            y1 = Math.Max(y1, p.y);
        }
        return new Box(x0, y0, x1, y1);
    }

    private static (float w, float h) Px(Box b)
    {
        // With no camera, this is zero, and `Frame` then leaves the scale at 1.
        if (_cam == null) return default;
        Vector3 a = _cam.WorldToScreenPoint(_plane.TransformPoint(new Vector3(b.X0, b.Y0, 0f)));
        Vector3 c = _cam.WorldToScreenPoint(_plane.TransformPoint(new Vector3(b.X1, b.Y1, 0f)));
        return (Math.Abs(c.x - a.x), Math.Abs(c.y - a.y));
    }

    // ---- the pictures -----------------------------------------------------------------------------------------------

    // The category's boosters, with the one worn marked: for someone else as they say, otherwise the game's active one.
    private static List<Entry> Entries(int c)
    {
        uint wearing = 0u;
        try
        {
            if (_for != null) wearing = _for.Wears(c);
            else
            {
                BoosterImplant a = PersistentInventoryManager.GetActiveBoosterImplant((BoosterImplantCategory)c);
                if (a != null) wearing = a.InstanceId;
            }
        }
        catch (Exception e)
        {
            if (_errors++ < 10) Plugin.L.LogWarning($"organizer: what is worn not read: {e.Message}");
        }

        List<Entry> list = new List<Entry>();
        foreach (BoosterImplantInventoryItem item in Items(c))
        {
            BoosterImplant b = item.Implant;
            Entry e = new Entry
            {
                Kind = Inventory.Kind(b),
                Name = Words.Name(b),
                Body = Words.Of(b),
                Id = item.InstanceId,
                Mine = Inventory.IsMine(item.InstanceId),
                Uses = b.Uses,
                Unending = Lists.Unending(b),
                Worth = Words.Worth(b),
                Category = (BoosterImplantCategory)c,
            };
            // Only account boosters can be new. The ones `Inventory.IsMine` reports never are.
            e.New = e.Mine ? false : !item.Touched;
            // An id of 0 means nothing is worn, so no row is marked in use then.
            e.On = wearing != 0u && item.InstanceId == wearing;
            // A missing or unreadable template leaves the default effect, and `Picture` then finds
            // no matching picture.
            try { e.Effect = b.Template != null ? b.Template.MainEffectType : default; } catch { }
            list.Add(e);
        }
        return list;
    }

    // The category's items: with all boosters unlocked, the mixed list (only once the account's list holds its first
    // item); otherwise the account's own, without the generated ones.
    private static List<BoosterImplantInventoryItem> Items(int c)
    {
        List<BoosterImplantInventoryItem> list = new List<BoosterImplantInventoryItem>();
        Il2CppSystem.Collections.Generic.List<BoosterImplantInventoryItem> account = Account(c);
        if (Settings.All.On)
        {
            IReadOnlyList<BoosterImplantInventoryItem> mixed = Inventory.Of(c);
            // Until the account's list holds the mixed list's first item, the category shows
            // nothing.
            if (account == null || mixed.Count == 0 || !account.Contains(mixed[0])) return list;
            foreach (BoosterImplantInventoryItem item in mixed) if (item?.Implant != null) list.Add(item);
            return list;
        }
        for (int i = 0; account != null && i < account.Count; i++)
        {
            BoosterImplantInventoryItem item = account[i];
            if (item?.Implant != null && !Inventory.IsMine(item.InstanceId)) list.Add(item);
        }
        return list;
    }

    // The game's own list for a category, where it is there.
    private static Il2CppSystem.Collections.Generic.List<BoosterImplantInventoryItem> Account(int c)
    {
        PersistentInventoryManager pim = PersistentInventoryManager.Current;
        Il2CppReferenceArray<BoosterImplantInventoryModel.Category> all = pim != null && pim.m_boosterImplantInventory != null ? pim.m_boosterImplantInventory.Categories : null;
        // This is null when the manager, the inventory, the category array or index `c` is
        // missing.
        return all != null && c >= 0 && c < all.Length && all[c] != null ? all[c].Inventory : null;
    }

    // How many a category holds, all or only the favourites.
    private static int CountOf(int c, bool favouritesOnly)
    {
        List<BoosterImplantInventoryItem> items = Items(c);
        // Each call builds the category's list afresh. The tabs call this once per category and on
        // each paint of the favourites tab.
        return favouritesOnly ? items.Count(it => Settings.IsFavourite(Inventory.Kind(it.Implant))) : items.Count;
    }

    // The boosters in groups by name, the groups in name order; within a group by their text, then the worthiest first.
    private static List<(string Name, List<Entry> Entries)> Group(List<Entry> entries)
    {
        return entries
            .GroupBy(e => e.Name)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => (g.Key, Entries: g.OrderBy(e => Words.Plain(e.Body), StringComparer.OrdinalIgnoreCase).ThenByDescending(e => e.Worth).ThenBy(e => e.Id).ToList()))
            .ToList();
    }

    private static List<List<Cell>> Pages(List<(string Name, List<Entry> Entries)> groups, int max)
    {
        // A group bigger than a page goes on over the next, its heading marked "more" there; the count is the group's.
        List<List<Cell>> pages = new List<List<Cell>>();
        List<Cell> page = new List<Cell>();
        foreach ((string name, List<Entry> entries) in groups)
        {
            int taken = 0;
            bool more = false;   // the group began on an earlier page
            while (taken < entries.Count)
            {
                int need = 1 + Math.Min(entries.Count - taken, 3);
                // A group starts on a fresh page unless its heading and up to three of its
                // boosters fit on the current one. With max 72 and 70 cells taken, a group of 5
                // needs 4 and so moves on. An empty page always takes the group, even when `need`
                // is over `max`.
                if (page.Count > 0 && page.Count + need > max) { pages.Add(page); page = new List<Cell>(); }
                page.Add(new Cell { Head = name, HeadCount = entries.Count, More = more });
                while (taken < entries.Count && page.Count < max) page.Add(new Cell { E = entries[taken++] });
                if (taken < entries.Count) { pages.Add(page); page = new List<Cell>(); more = true; }
            }
        }
        if (page.Count > 0) pages.Add(page);
        return pages;
    }

    // The fewest pages there can be, then the smallest page size that needs no more of them, so the pages come out
    // about even.
    private static List<List<Cell>> Even(List<(string Name, List<Entry> Entries)> groups, int max)
    {
        List<List<Cell>> fewest = Pages(groups, max);
        if (fewest.Count < 2) return fewest;
        // The average cells per page, rounded up. Repeated "more" headings are included. For
        // example, 80 cells on 2 pages gives 40. Sizes from there up to `max` are tried until one
        // needs no more pages than the fewest.
        int fill = (fewest.Sum(p => p.Count) + fewest.Count - 1) / fewest.Count;
        for (int m = fill; m < max; m++)
        {
            List<List<Cell>> p = Pages(groups, m);
            if (p.Count <= fewest.Count) return p;
        }
        return fewest;
    }

    // ---- painting ----------------------------------------------------------------------------------------------------

    private static void Fill()
    {
        Clear();
        List<Entry> all = Entries(_category);
        List<Entry> favs = all.Where(e => Settings.IsFavourite(e.Kind)).ToList();
        List<Entry> shown = _view == View.Favourites ? favs : all;

        List<List<Cell>> pages = Even(Group(shown), RowsPerColumn * Columns);
        // There is always at least one page, even with nothing shown.
        _pages = Math.Max(1, pages.Count);
        // The page is kept in range after a list shrinks, for example after a drop.
        _page = Math.Clamp(_page, 0, _pages - 1);

        // Rows: the tabs on top, the page's boosters in the rest, three columns at the most; the keys are down where
        // the texts were.
        float rowH = _area.H * 0.085f;
        float keysH = _area.H * 0.055f;
        float pageH = _area.H * 0.025f;
        Box tabs = new Box(_area.X0, _area.Y1 - rowH, _area.X1, _area.Y1);
        Box plate = new Box(_area.X0, _area.Y0 + keysH + pageH, _area.X1, _area.Y1 - rowH - pageH);

        Tabs(tabs);

        int cols = 0, rows = 0;
        if (shown.Count == 0) Empty(plate, all.Count);
        else
        {
            (cols, rows) = Grid(plate, pages[_page]);
        }

        Foot(new Box(_area.X0, _area.Y0, _area.X1, _area.Y0 + keysH));

        // New boosters that were shown are touched when the page closes, not while it is open.
        foreach (Entry e in shown) if (e.New) Seen.Add(e.Id);

        Plugin.L.LogInfo($"organizer: {Category(_category)}, {(_view == View.Favourites ? "favourites" : "all")}: {shown.Count} of {all.Count} {(Settings.All.On ? "unlocked" : "of your own")}{(_pages > 1 ? $", page {_page + 1} of {_pages}" : "")}, {cols} columns of {rows} rows, {Hits.Count} buttons{(_iconLike == null ? ", no icons" : "")}");
    }

    private static void Clear()
    {
        // Unity destroys objects at the end of the frame. The lists are emptied now so `Hover` and
        // the key reads never reach the old buttons.
        foreach (GameObject g in Made) if (g != null) Object.Destroy(g);
        Made.Clear();
        Hits.Clear();
        Rows.Clear();
        TabArts.Clear();
        _keys = null;
    }

    private static string Category(int c)
    {
        string name = null;
        try { name = BoosterImplantTemplateDataBlock.GetImplantCategoryPublicName((BoosterImplantCategory)c, false); } catch { }
        return !string.IsNullOrWhiteSpace(name) ? name : ((BoosterImplantCategory)c).ToString();
    }

    // ---- the tabs the popup doesn't have ---------------------------------------------------------------------------

    private static void Tabs(Box b)
    {
        float gap = b.W * 0.008f;
        float h = b.H;
        float viewW = b.W * 0.165f;
        float catW = b.W * 0.14f;

        float x = b.X0;
        int all = CountOf(_category, false);
        // The favourites count is read each time the tab is painted, so starring updates it. The
        // ALL count is fixed when the tabs are built, since starring doesn't change it.
        Tab(new Box(x, b.Y0, x + viewW, b.Y1), () => $"FAVOURITES  <color={GoldText}>{CountOf(_category, true)}</color>", _view == View.Favourites, () => SetView(View.Favourites), "favourites");
        x += viewW + gap;
        Tab(new Box(x, b.Y0, x + viewW, b.Y1), () => $"ALL  <color={Grey}>{all}</color>", _view == View.All, () => SetView(View.All), "all");

        // The category tabs stop short of the popup's X where it reaches into their row.
        float tabRight = b.X1;
        if (_xBox is Box xb && xb.Y0 < b.Y1 && xb.Y1 > b.Y0 && xb.X0 < b.X1 && xb.X1 > b.X0)
            tabRight = Math.Min(tabRight, xb.X0 - gap);
        float r = tabRight;
        // Category tabs are laid out from the right, so category 2 is rightmost and category 0 is
        // nearest the page controls.
        for (int cat = 2; cat >= 0; cat--)
        {
            int c = cat;
            int n = CountOf(cat, false);
            Tab(new Box(r - catW, b.Y0, r, b.Y1), () => $"{Category(c).ToUpperInvariant()}  <color={Grey}>{n}</color>", c == _category, () => SetCategory(c), "category " + cat);
            r -= catW + gap;
        }

        if (_pages <= 1) return;
        float pagesLeft = x + viewW + gap;
        float pagesRight = r;
        // A page button is 1.3 tab heights wide, but never more than a quarter of the space
        // between the ALL tab and the category tabs.
        float pageW = Math.Min(h * 1.3f, (pagesRight - pagesLeft) * 0.25f);
        Tab(new Box(pagesLeft, b.Y0, pagesLeft + pageW, b.Y1), () => "<", false, () => Turn(-1), "page back");
        Text(new Box(pagesLeft + pageW, b.Y0, pagesRight - pageW, b.Y1), h * 0.42f, TextAlignmentOptions.Center, $"<color={Soft}>PAGE {_page + 1}/{_pages}</color>", "page");
        Tab(new Box(pagesRight - pageW, b.Y0, pagesRight, b.Y1), () => ">", false, () => Turn(1), "page on");
    }

    private static void SetView(View v)
    {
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
        // An armed drop belongs to a row of the old category, so it is disarmed.
        _armed = 0u;
        Fill();
    }

    private static void Turn(int by)
    {
        // Turning stops at the first and last page; it doesn't wrap.
        int n = Math.Clamp(_page + by, 0, _pages - 1);
        if (n == _page) return;
        _page = n;
        Fill();
    }

    private static void Tab(Box b, Func<string> label, bool on, Action press, string name)
    {
        TabArt t = new TabArt { Label = label, On = on };
        t.Bg = Sheet(b, on ? TabOn : TabBg, 1, "tab " + name);
        if (on) t.Under = Bar(new Box(b.X0 + b.H * 0.25f, b.Y0, b.X1 - b.H * 0.25f, b.Y0 + Math.Max(b.H * 0.07f, 1.5f)), Gold, 2, "tab line");
        t.Text = Text(b.Inset(b.H * 0.2f, 0f), b.H * 0.42f, TextAlignmentOptions.Center, "", "tab " + name);
        TabArts.Add(t);
        PaintTab(t);
        Clickable(b, press, lit => { t.Lit = lit; PaintTab(t); }, "tab " + name);
    }

    private static void PaintTab(TabArt t)
    {
        if (t.Bg != null) t.Bg.color = t.On ? TabOn : t.Lit ? TabLit : TabBg;
        if (t.Text != null) t.Text.text = $"<color={(t.On || t.Lit ? White : Soft)}>{(t.On ? "<b>" : "")}{t.Label()}{(t.On ? "</b>" : "")}</color>";
    }

    // ---- the grid --------------------------------------------------------------------------------------------------

    private static (int cols, int rows) Grid(Box g, List<Cell> cells)
    {
        int total = cells.Count;
        // The column count goes by the page's cells: up to 10 cells give one column, up to 40 give
        // two, more give three.
        int cols = total <= 10 ? 1 : total <= 40 ? 2 : 3;

        // The fewest rows per column that place every cell, within a bound; a group cut at a column's foot goes on in
        // the next column under a "more" heading.
        List<(Cell Cell, int Col, int Row)> placed = null;
        int rows;
        // The rows per column start at the even share, for example 30 cells in 2 columns start at
        // 15. They grow until `Place` fits everything, since moved headings and repeated "more"
        // headings take extra rows.
        for (rows = Math.Max(1, (total + cols - 1) / cols); rows <= total + 2 * cols && placed == null; rows++)
            placed = Place(cells, cols, rows);
        // The loop's increment ran once more after the placing that succeeded.
        rows--;
        if (placed == null) return (0, 0);

        float gap = g.W * 0.02f;
        // A single column is 62% of the grid's width and is centred.
        float cellW = cols == 1 ? Math.Min(g.W, g.W * 0.62f) : (g.W - gap * (cols - 1)) / cols;
        float left = cols == 1 ? g.Cx - cellW * 0.5f : g.X0;
        // A row is never taller than a ninth of the grid, so a short list doesn't get stretched
        // rows.
        float cellH = Math.Min(g.H / rows, g.H / 9f);

        foreach ((Cell cell, int col, int row) in placed)
        {
            float x0 = left + col * (cellW + gap);
            float y1 = g.Y1 - row * cellH;
            Box b = new Box(x0, y1 - cellH, x0 + cellW, y1);
            if (cell.E == null) Heading(b, cell);
            else Row(b, cell.E);
        }
        return (cols, rows);
    }

    private static List<(Cell Cell, int Col, int Row)> Place(List<Cell> cells, int cols, int rows)
    {
        List<(Cell Cell, int Col, int Row)> placed = new List<(Cell Cell, int Col, int Row)>();
        int col = 0, row = 0;
        Cell start = null;
        foreach (Cell cell in cells)
        {
            if (cell.E == null)
            {
                // A heading needs itself and at least one booster under it. With fewer than two
                // rows left, it moves to the top of the next column.
                if (row > 0 && row + 2 > rows) { col++; row = 0; }
                start = cell;
            }
            else if (row >= rows)
            {
                col++;
                row = 0;
                if (col >= cols) return null;
                // An entry that overflows the column carries its group on in the next column,
                // under a copy of the group's heading marked "more".
                if (start != null) placed.Add((new Cell { Head = start.Head, HeadCount = start.HeadCount, More = true }, col, row++));
            }
            // More columns would be needed than allowed, so null makes `Grid` try more rows.
            if (col >= cols) return null;
            placed.Add((cell, col, row++));
        }
        return placed;
    }

    // The group's heading and the line under it; the count is the whole group's when the page cut it.
    private static void Heading(Box b, Cell c)
    {
        float h = b.H;
        Box text = new Box(b.X0 + h * 0.15f, b.Y0 + h * 0.12f, b.X1, b.Y1);
        Text(text, h * 0.52f, TextAlignmentOptions.BottomLeft, $"<b><color={White}>{c.Head}</color></b>  <color={Grey}>{c.HeadCount}{(c.More ? "  (more)" : "")}</color>", "heading");
        Bar(new Box(b.X0, b.Y0 + h * 0.08f, b.X1, b.Y0 + h * 0.08f + Math.Max(h * 0.05f, 1.2f)), LineColour, 1, "heading line");
    }

    // One booster: its strip, the star, the picture of it, the text and the buttons over them.
    private static void Row(Box b, Entry e)
    {
        float h = b.H;
        // The strip is inset 7% at top and bottom, leaving a gap between rows.
        Box bg = new Box(b.X0, b.Y0 + h * 0.07f, b.X1, b.Y1 - h * 0.07f);
        float rh = bg.H;

        RowArt art = new RowArt { E = e };
        art.Bg = Sheet(bg, RowBg, 1, "row");
        art.Edge = Bar(new Box(bg.X0, bg.Y0 + rh * 0.12f, bg.X0 + Math.Max(rh * 0.1f, 2f), bg.Y1 - rh * 0.12f), Gold, 2, "row edge");
        float starRight = bg.X0 + rh * 1.15f;
        art.Star = Star(bg.X0 + rh * 0.6f, bg.Cy, rh * 0.62f);

        // Dropping is only for one's own account boosters, with nothing unlocked; its button sits at the row's right.
        float rowRight = bg.X1;
        // The same rule guards `Drop` itself.
        bool dropping = _for == null && !e.Mine && !Settings.All.On;
        Box dr = default;
        if (dropping)
        {
            dr = new Box(bg.X1 - rh * 2.9f, bg.Y0 + rh * 0.14f, bg.X1 - rh * 0.14f, bg.Y1 - rh * 0.14f);
            art.DropBg = Sheet(dr, DropBg, 2, "row drop");
            art.DropText = Text(dr, dr.H * 0.55f, TextAlignmentOptions.Center, "", "row drop");
            rowRight = dr.X0 - rh * 0.2f;
        }

        float cx = starRight;
        // The text moves right only when an icon was drawn.
        if (Icon(e, cx + rh * 0.5f, bg.Cy, rh * 0.92f)) cx += rh * 1.15f;
        // The uses count is shown only for account boosters that run out.
        string prepared = !e.Unending && !e.Mine ? $"   <color={Grey}>{e.Uses} {(e.Uses == 1 ? "use" : "uses")}</color>" : "";
        string flags = prepared + (e.New ? $"   <color={NewText}>NEW</color>" : "") + (e.On ? $"   <color={InUse}><b>IN USE</b></color>" : "");
        Text(new Box(cx, bg.Y0, rowRight - rh * 0.15f, bg.Y1), rh * 0.5f, TextAlignmentOptions.MidlineLeft, e.Body + flags, "row");

        Rows.Add(art);
        Paint(art);

        // The star's, body's and drop's hit boxes don't overlap, so a press lands on one button
        // only.
        Clickable(new Box(bg.X0, bg.Y0, starRight, bg.Y1), () => Mark(art), lit => { art.LitStar = lit; Paint(art); }, "row star", true);
        art.Body = Clickable(new Box(starRight, bg.Y0, dropping ? dr.X0 - rh * 0.1f : bg.X1, bg.Y1), () => Wear(e), lit => { art.LitBody = lit; Paint(art); }, "row", true);
        if (dropping) Clickable(dr, () => Drop(art), lit => { art.LitDrop = lit; Paint(art); }, "row drop", true);
    }

    private static void Paint(RowArt r)
    {
        bool fav = Settings.IsFavourite(r.E.Kind);
        if (r.Bg != null) r.Bg.color = fav ? (r.Lit ? FavLit : FavBg) : (r.Lit ? RowLit : RowBg);
        // A favourite's gold edge wins over the blue edge of a worn booster.
        if (r.Edge != null) { r.Edge.enabled = fav || r.E.On; r.Edge.color = fav ? Gold : OnEdge; }
        if (r.Star != null)
        {
            r.Star.sprite = Art.Star(fav);
            r.Star.color = r.LitStar ? (fav ? Art.Hex("#FFE08A", 1f) : Color.white) : (fav ? Gold : StarOff);
        }
        if (r.DropBg != null)
        {
            bool armed = _armed != 0u && _armed == r.E.Id;
            r.DropBg.color = armed ? DropArmed : (r.LitDrop ? DropLit : DropBg);
            if (r.DropText != null) r.DropText.text = armed ? "<b><color=#FFFFFF>CONFIRM</color></b>" : $"<color={(r.LitDrop ? White : "#E8A0A0")}>DROP</color>";
        }
    }

    private static void Empty(Box g, int all)
    {
        string cat = Category(_category).ToLowerInvariant();
        string msg;
        if (_view == View.Favourites && all > 0)
            msg = $"<color={White}>No favourites among the {cat} boosters yet.</color>\n<color={Soft}>In ALL, press a booster's star: it is a favourite, here and first.</color>";
        else if (Settings.All.On)
            msg = $"<color={White}>No {cat} boosters.</color>";
        else
            msg = $"<color={White}>You have no {cat} boosters.</color>\n<color={Soft}>The game gives you them after expeditions. With All boosters unlocked on (Settings > MELRAVEL'S MODS > Boosters) every booster of the game is here.</color>";
        TextMeshPro t = Text(new Box(g.X0, g.Cy - g.H * 0.2f, g.X1, g.Cy + g.H * 0.2f), g.H * 0.045f, TextAlignmentOptions.Center, msg, "empty");
        // `Text` turns wrapping off, so it is turned back on here for the message's two lines.
        t.enableWordWrapping = true;
    }

    private static void Foot(Box b)
    {
        _keys = Text(b, b.H * 0.5f, TextAlignmentOptions.MidlineLeft, KeysText(), "keys");
    }

    private static string KeysText()
    {
        return $"<color={Grey}>" + (_pad
            ? $"{Face(InControl.InputControlType.Action1)} on a booster: put on, again: take off     {Face(InControl.InputControlType.Action4)}: favourite     " +
              $"LB RB: category     {Face(InControl.InputControlType.Action3)}: favourites / all     {Face(InControl.InputControlType.Action2)}: close"
            : "Click a booster: put on, again: take off     Its star or F: favourite     Q E: category     Tab: favourites / all     Esc: close") + "</color>";
    }

    // A controller button's name: PadAssist's where that mod is loaded, an Xbox controller's otherwise.
    private static string Face(InControl.InputControlType c)
    {
        try
        {
            if (!_shortLooked)
            {
                _shortLooked = true;
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                    if (a.GetName().Name == "PadAssist") { _short = a.GetType("PadAssist.Buttons")?.GetMethod("Short", new[] { typeof(int), typeof(InControl.InputControlType) }); break; }
                Plugin.L.LogInfo($"organizer: controller buttons named {(_short != null ? "as PadAssist names them" : "as an Xbox controller's (no PadAssist)")}");
            }
            // A non-string or empty answer falls back to the Xbox names.
            if (_short != null && _short.Invoke(null, new object[] { 0, c }) is string s && s.Length > 0) return s;
        }
        catch (Exception e) { if (_errors++ < 10) Plugin.L.LogWarning($"organizer: a button's name from PadAssist: {(e.InnerException ?? e).Message}"); }
        return c switch { InControl.InputControlType.Action1 => "A", InControl.InputControlType.Action2 => "B", InControl.InputControlType.Action3 => "X", InControl.InputControlType.Action4 => "Y", _ => c.ToString() };
    }

    // ---- the picture ---------------------------------------------------------------------------------------------------
    //
    // The booster's icon from the game's own sprites: the category's background and the effect's picture over it, at
    // the scale and offset measured off a showing icon, with that icon's materials and alphas.

    private static bool Icon(Entry e, float cx, float cy, float size)
    {
        CM_BoosterIcon src = _iconLike;
        if (src == null || src.WasCollected) return false;
        try
        {
            Sprite back = Background(src, e.Category);
            Sprite picture = Picture(src, e.Category, e.Effect);
            if (back == null && picture == null) return false;
            (float scale, float x, float y, (Material back, Material front) parts) = Layout(src);
            if (back != null) IconPart(back, cx, cy, size, Alpha(src.m_activeBackgroundAlpha), parts.back, 2, "icon back");
            // The picture's offset is in background heights and its size is a share of the
            // background's.
            if (picture != null) IconPart(picture, cx + x * size, cy + y * size, size * scale, Alpha(src.m_activeForegroundAlpha), parts.front, 3, "icon");
            return true;
        }
        catch (Exception ex)
        {
            if (_errors++ < 10) Plugin.L.LogWarning($"organizer: a booster icon: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Alphas outside (0.05, 1] are taken as 1, so an icon faded out in the game's list isn't
    /// copied invisible.
    /// </summary>
    private static float Alpha(float a) => a > 0.05f && a <= 1f ? a : 1f;

    private static void IconPart(Sprite sprite, float cx, float cy, float size, float alpha, Material material, int order, string name)
    {
        SpriteRenderer r = Art.Renderer(_plane, "Boosters organizer " + name, sprite, new Color(1f, 1f, 1f, alpha), _layer, _sortLayer, _order + order);
        Made.Add(r.gameObject);
        if (material != null) r.sharedMaterial = material;
        // The scale comes from the sprite's own height.
        float height = sprite.bounds.extents.y * 2f;
        // For example, a sprite 2 units tall drawn at size 40 gets a scale of 20.
        float s = height > 0.0001f ? size / height : 1f;
        r.transform.localPosition = new Vector3(cx, cy, _z);
        r.transform.localScale = new Vector3(s, s, 1f);
    }

    private static Sprite Background(CM_BoosterIcon i, BoosterImplantCategory c) => c switch
    {
        BoosterImplantCategory.Basic => i.m_basicBackground,
        BoosterImplantCategory.Advanced => i.m_advancedBackground,
        _ => i.m_specializedBackground,
    };

    private static Sprite Picture(CM_BoosterIcon i, BoosterImplantCategory c, GameData.BoosterEffectCategory fx)
    {
        Il2CppReferenceArray<CM_BoosterIcon.SpriteEffectCombination> pairs = i.m_spriteEffectPairs;
        for (int n = 0; pairs != null && n < pairs.Length; n++)
        {
            CM_BoosterIcon.SpriteEffectCombination p = pairs[n];
            if (p != null && p.BoosterEffectCategory == fx)
            {
                Sprite s = p.GetSprite(c);
                // The category's sprite is used, else the pair's basic one. Null means no pair
                // exists for the effect.
                return s != null ? s : p.BasicSprite;
            }
        }
        return null;
    }

    // The scale and offset of the picture against the background, measured off the icon's two renderers, plus their
    // two materials. Kept while the background material lives; one log line the first time.
    private static (float scale, float x, float y, (Material back, Material front) parts) Layout(CM_BoosterIcon src)
    {
        // The measurement is reused while the background material it came with still lives.
        if (_laidOut && _layout.parts.back != null && !_layout.parts.back.WasCollected) return _layout;
        float scale = 1f, x = 0f, y = 0f;
        Material back = null, front = null;
        string measured = "the same size (none shown to measure)";
        try
        {
            SpriteRenderer bg = src.m_iconBackgroundRenderer != null ? src.m_iconBackgroundRenderer.Sprite : null;
            SpriteRenderer fg = src.m_iconForegroundRenderer != null ? src.m_iconForegroundRenderer.Sprite : null;
            back = bg != null ? bg.sharedMaterial : null;
            front = fg != null ? fg.sharedMaterial : null;
            // Sizes are measured only on an active icon with both sprites. Otherwise the picture
            // is drawn at the background's size and centred, with whatever materials were found.
            if (bg != null && fg != null && bg.gameObject.activeInHierarchy && bg.sprite != null && fg.sprite != null)
            {
                Bounds bb = bg.bounds, fb = fg.bounds;
                float bgH = bb.extents.y * 2f, fgH = fb.extents.y * 2f;
                if (bgH > 0.0001f && fgH > 0.0001f)
                {
                    // The picture's size is clamped to between 0.2 and 1.5 of the background's
                    // height.
                    scale = Math.Clamp(fgH / bgH, 0.2f, 1.5f);
                    Vector3 bc = _plane.InverseTransformPoint(bb.center);
                    Vector3 fc = _plane.InverseTransformPoint(fb.center);
                    float bgHere = Math.Abs(_plane.InverseTransformVector(new Vector3(0f, bgH, 0f)).y);   // the offsets are in background heights
                    if (bgHere > 0.0001f)
                    {
                        // Offsets are clamped to half a background height either way.
                        x = Math.Clamp((fc.x - bc.x) / bgHere, -0.5f, 0.5f);
                        y = Math.Clamp((fc.y - bc.y) / bgHere, -0.5f, 0.5f);
                    }
                    measured = $"measured on {src.name}: picture {scale:0.00} of the background, offset {x:0.00},{y:0.00}";
                }
            }
        }
        catch (Exception e) { measured = "not measured: " + e.Message; }
        _layout = (scale, x, y, (back, front));
        _laidOut = true;
        if (!_iconSaid)
        {
            _iconSaid = true;
            Plugin.L.LogInfo($"organizer: booster icons from the game's sprites, {measured}; materials {back?.name ?? "none"} / {front?.name ?? "none"}");
        }
        return _layout;
    }

    // A game booster icon to borrow sprites from: the first whose background is showing, else the first found.
    private static CM_BoosterIcon IconSource(CM_PlayerLobbyBar bar)
    {
        CM_BoosterIcon first = null;
        try
        {
            // This also finds inactive icons. One with a showing background is preferred, so
            // `Layout` can measure it.
            Il2CppReferenceArray<Object> all = Resources.FindObjectsOfTypeAll(Il2CppType.Of<CM_BoosterIcon>());
            for (int i = 0; all != null && i < all.Length; i++)
            {
                CM_BoosterIcon x = all[i] != null ? all[i].TryCast<CM_BoosterIcon>() : null;
                if (x == null || x.m_basicBackground == null || x.m_spriteEffectPairs == null) continue;
                first ??= x;
                SpriteRenderer bg = x.m_iconBackgroundRenderer != null ? x.m_iconBackgroundRenderer.Sprite : null;
                if (bg != null && bg.gameObject.activeInHierarchy && bg.sprite != null) return x;
            }
        }
        catch (Exception e) { if (_errors++ < 10) Plugin.L.LogWarning($"organizer: no booster icon found: {e.Message}"); }
        return first;
    }

    // ---- drawing -------------------------------------------------------------------------------------------------------

    // A text made like the popup's own upper text, on its plane and sorting, in front of the page's sheets. Sizes are
    // given in plane units and turned into the text's own units.
    private static TextMeshPro Text(Box b, float font, TextAlignmentOptions align, string text, string name)
    {
        TextMeshPro t = Art.Text(_upper, _plane, "Boosters organizer " + name, _layer, _sortLayer, _order + 4);
        Made.Add(t.gameObject);
        RectTransform rt = t.rectTransform;
        // `per` is how many plane units one unit of the text's own space covers, read on the y
        // axis and used for widths as well. For example, at 0.1, a 200-unit-wide box gets a
        // sizeDelta of 2000, and a 20-unit font becomes 200.
        float per = Math.Abs(ScaleIn(rt));
        if (per < 0.0001f) per = 1f;
        rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(b.W / per, b.H / per);
        rt.localPosition = new Vector3(b.Cx, b.Cy, _z);
        t.enableAutoSizing = true;   // the box may hold only some of the text at the size it opens at
        t.fontSizeMax = font / per;
        // Auto-sizing may shrink the text to 65% of the asked size before the ellipsis cuts it.
        t.fontSizeMin = font * 0.65f / per;
        t.fontSize = font / per;
        t.enableWordWrapping = false;
        t.overflowMode = TextOverflowModes.Ellipsis;
        t.alignment = align;
        t.text = text;
        return t;
    }

    private static float ScaleIn(Transform t)
    {
        Vector3 origin = _plane.InverseTransformPoint(t.TransformPoint(new Vector3(0, 0, 0)));
        Vector3 step = _plane.InverseTransformPoint(t.TransformPoint(new Vector3(0, 1, 0)));
        return step.y - origin.y;
    }

    // A sliced background sheet sized to the box.
    private static SpriteRenderer Sheet(Box b, Color colour, int order, string name)
    {
        SpriteRenderer r = Art.Renderer(_plane, "Boosters organizer " + name, Art.Sheet(), colour, _layer, _sortLayer, _order + order);
        Made.Add(r.gameObject);
        // Sliced drawing keeps the sheet's corners while its size follows the box.
        r.drawMode = SpriteDrawMode.Sliced;
        r.size = new Vector2(b.W, b.H);
        r.transform.localPosition = new Vector3(b.Cx, b.Cy, _z);
        return r;
    }

    private static SpriteRenderer Bar(Box b, Color colour, int order, string name)
    {
        SpriteRenderer r = Art.Renderer(_plane, "Boosters organizer " + name, Art.Dot(), colour, _layer, _sortLayer, _order + order);
        Made.Add(r.gameObject);
        r.transform.localPosition = new Vector3(b.Cx, b.Cy, _z);
        // The box's width and height become the bar's scale.
        r.transform.localScale = new Vector3(b.W, b.H, 1f);
        return r;
    }

    private static SpriteRenderer Star(float cx, float cy, float size)
    {
        SpriteRenderer r = Art.Renderer(_plane, "Boosters organizer star", Art.Star(false), StarOff, _layer, _sortLayer, _order + 3);
        Made.Add(r.gameObject);
        r.transform.localPosition = new Vector3(cx, cy, _z);
        r.transform.localScale = new Vector3(size, size, 1f);
        return r;
    }

    // A button made as a copy of the popup's X, so the game's cursor, hovering and pressing work on it: its renderers
    // off, its own press event replaced, its collider moved and sized over the box.
    private static CM_Item Clickable(Box b, Action press, Action<bool> lit, string name, bool quiet = false)
    {
        // The copy goes under the X's parent, so the game's cursor and hover handling treat it
        // like the X.
        GameObject o = Object.Instantiate(_close.gameObject, _close.transform.parent);
        o.name = "Boosters organizer " + name + " button";
        Made.Add(o);
        // Its renderers are off, so only the collider acts and the page's own sheets show.
        foreach (Renderer r in o.GetComponentsInChildren<Renderer>(true)) r.enabled = false;

        CM_Item item = o.GetComponent<CM_Item>();
        BoxCollider2D c = o.GetComponent<BoxCollider2D>() ?? o.GetComponentInChildren<BoxCollider2D>(true);
        if (item == null || c == null)
        {
            // Without a `CM_Item` or a collider, the copy is hidden and null returned. A row then
            // has no body button, and `FirstRow` cannot pick it.
            o.SetActive(false);
            return null;
        }
        // The X's own press event (which would close the popup) goes; the press runs ours. Quiet buttons make no hover
        // sound, and a tooltip the X had is turned off.
        item.m_onBtnPress = new UnityEngine.Events.UnityEvent();
        item.OnBtnPressCallback += DelegateSupport.ConvertDelegate<Il2CppSystem.Action<int>>((Action<int>)((int _) => Pressed(press)));
        if (quiet) item.m_hoverSound = false;
        try
        {
            TooltipInfo tt = item.m_tooltipInfo;
            if (tt != null && tt.UseTooptip)
            {
                tt.UseTooptip = false;
                item.m_tooltipInfo = tt;
            }
        }
        catch { }

        // The copy sits at the box's middle, at the X's depth.
        Vector3 p = o.transform.parent.InverseTransformPoint(_plane.TransformPoint(new Vector3(b.Cx, b.Cy, _z)));
        // Only x and y follow the box. Depth stays at the X's, so the game's cursor finds these
        // copies as it finds the X.
        o.transform.localPosition = new Vector3(p.x, p.y, _close.transform.localPosition.z);

        // The collider's size and middle in its own units.
        Transform up = c.transform;
        Vector3 lo = up.InverseTransformPoint(_plane.TransformPoint(new Vector3(b.X0, b.Y0, _z)));
        Vector3 hi = up.InverseTransformPoint(_plane.TransformPoint(new Vector3(b.X1, b.Y1, _z)));
        c.size = new Vector2(Math.Abs(hi.x - lo.x), Math.Abs(hi.y - lo.y));
        // The collider is sized from the box's corners in the collider's own space, so it covers
        // the box whatever the scales in between.
        c.offset = new Vector2((lo.x + hi.x) * 0.5f, (lo.y + hi.y) * 0.5f);
        c.enabled = true;
        Hits.Add(new Hit { Item = item, Lit = lit, Name = name });
        return item;
    }

    // A press off a button. Nothing may leave an exception: the call comes from the game's own button.
    private static void Pressed(Action press)
    {
        try
        {
            // A press that arrives after the page has closed is ignored.
            if (IsOpen) press();
        }
        catch (Exception e)
        {
            if (_errors++ < 10) Plugin.L.LogError($"organizer: a press: {e}");
        }
    }

    // ---- the frame -------------------------------------------------------------------------------------------------

    // Once a frame while the page is open: lets go when the popup has gone, otherwise hover, disarming, device and keys.
    public static void Update()
    {
        if ((object)_popup == null) return;
        if (!Showing(out _)) { Closed(); return; }
        // The frame the page opened on is skipped, so the press that opened it doesn't also close
        // it or press a row.
        if (Time.frameCount == _openedFrame) return;   // the press that opened the page is not read again
        try
        {
            // `Hover` runs before `Keys`, so F or Y marks the row lit in this same frame.
            Hover();
            Disarm();
            Device();
            Keys();
        }
        catch (Exception e)
        {
            if (_errors++ < 10) Plugin.L.LogError($"organizer: {e}");
        }
    }

    // Lights the rows and tabs the game's cursor hovers.
    private static void Hover()
    {
        for (int i = 0; i < Hits.Count; i++)
        {
            Hit h = Hits[i];
            bool lit = h.Item != null && !h.Item.WasCollected && h.Item.m_isHovering;
            // `Was` holds the last state, so the lit callback runs only on a change.
            if (lit == h.Was) continue;
            h.Was = lit;
            if (lit && !_hoverSaid) { _hoverSaid = true; Plugin.L.LogInfo("organizer: the game's cursor is on the page (a row or tab lit)"); }
            h.Lit?.Invoke(lit);
        }
    }

    private static void Disarm()
    {
        if (_armed == 0u || Time.unscaledTime < _armedUntil) return;
        _armed = 0u;
        foreach (RowArt r in Rows) if (r.DropBg != null) Paint(r);
    }

    // Whether the last press came from a pad or from keyboard and mouse; the keys line follows it.
    private static void Device()
    {
        bool pad = PadPressedNow();
        // Keyboard and mouse count only when no pad was pressed this frame. The keys line is
        // rebuilt only when the device changes.
        bool keyboard = !pad && (Input.anyKeyDown || Input.GetMouseButtonDown(0) || Math.Abs(Input.mouseScrollDelta.y) > 0.1f);
        if (!pad && !keyboard) return;
        if (pad == _pad) return;
        _pad = pad;
        if (_keys != null) _keys.text = KeysText();
    }

    // ---- input -------------------------------------------------------------------------------------------------------

    private static bool PadPressedNow()
    {
        // Any pad the page reads with a button pressed or a stick pushed this frame.
        try
        {
            var all = InControl.InputManager.Devices;
            for (int i = 0; all != null && i < all.Count; i++)
            {
                var d = all[i];
                if (!Reads(d)) continue;
                // A held A button counts as well as new presses, and a stick pushed past half.
                if (d.AnyButtonWasPressed || d.Action1.IsPressed || Math.Abs(d.LeftStickX.Value) > 0.5f || Math.Abs(d.LeftStickY.Value) > 0.5f) return true;
            }
        }
        catch { }
        return false;
    }

    private static void Keys()
    {
        // Esc or B closes, Q E or the bumpers step the category (1 2 3 pick it), Tab or X switches the view, F or Y
        // marks the lit row, Page Up/Down, the wheel or the triggers turn the page.
        int category = -1, step = 0, turn = 0;
        bool close = Input.GetKeyDown(KeyCode.Escape), toggleView = Input.GetKeyDown(KeyCode.Tab), mark = Input.GetKeyDown(KeyCode.F);
        if (Input.GetKeyDown(KeyCode.Q)) step = -1;
        if (Input.GetKeyDown(KeyCode.E)) step = 1;
        if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Keypad1)) category = 0;
        if (Input.GetKeyDown(KeyCode.Alpha2) || Input.GetKeyDown(KeyCode.Keypad2)) category = 1;
        if (Input.GetKeyDown(KeyCode.Alpha3) || Input.GetKeyDown(KeyCode.Keypad3)) category = 2;
        if (Input.GetKeyDown(KeyCode.PageUp)) turn = -1;
        if (Input.GetKeyDown(KeyCode.PageDown)) turn = 1;
        float wheel = Input.mouseScrollDelta.y;
        if      (wheel >  0.1f) turn = -1;   // wheel up: page back
        else if (wheel < -0.1f) turn = 1;

        var devices = InControl.InputManager.Devices;
        for (int i = 0; devices != null && i < devices.Count; i++)
        {
            var d = devices[i];
            if (!Reads(d)) continue;
            if (d.Action2.WasPressed) close = true;
            if (d.Action3.WasPressed) toggleView = true;
            if (d.Action4.WasPressed) mark = true;
            if (d.LeftBumper.WasPressed) step = -1;
            if (d.RightBumper.WasPressed) step = 1;
            if (d.LeftTrigger.WasPressed) turn = -1;
            if (d.RightTrigger.WasPressed) turn = 1;
        }

        // Only one thing happens per frame, in this order: close, category, view, favourite, then
        // page. Each branch returns, so a category change also drops a page turn asked for in the
        // same frame.
        if (close) { GlobalPopupMessageManager.HidePopup(); return; }
        // Q, E and the bumpers step the category, wrapping round. For example, category 0 with Q
        // gives (0 - 1 + 3) % 3 = 2. A number key has already set `category`, so it wins over the
        // step.
        if (category < 0 && step != 0) category = (_category + step + 3) % 3;
        if (category >= 0 && category != _category) { SetCategory(category); return; }
        if (toggleView) { SetView(_view == View.All ? View.Favourites : View.All); return; }
        if (mark)
        {
            RowArt first = Rows.FirstOrDefault(x => x.Lit);
            if (first != null) Mark(first);
            return;
        }
        // PageUp/PageDown, the wheel and the triggers turn the page. With a single page the turn is
        // ignored.
        if (turn != 0 && _pages > 1) Turn(turn);
    }

    // ---- what the row presses do -------------------------------------------------------------------------------------

    // Puts the booster on, or takes it off when it is the one worn: for someone else through their callback, otherwise
    // through the game's inventory.
    private static void Wear(Entry e)
    {
        string name = Words.Plain(e.Name + " " + e.Body);
        if (_for != null)
        {
            // Passing 0 as the id takes the booster off.
            _for.Wear((int)e.Category, e.On ? 0u : e.Id);
            Plugin.L.LogInfo($"organizer: {name} {(e.On ? "taken off" : "put on")} for {_for.Name}");
        }
        else if (e.On)
        {
            PersistentInventoryManager.UnPrepareBoosterImplant(e.Category);
            Plugin.L.LogInfo($"organizer: {name} taken off");
        }
        else
        {
            PersistentInventoryManager.PrepareBoosterImplantForInjection(e.Id);
            Plugin.L.LogInfo($"organizer: {name} put on{(e.Mine ? "" : " (your own)")}");
        }
        if (e.New) Touch(e.Id);
        _changes++;
        // The whole page is refilled, since IN USE moves between rows.
        Fill();
    }

    // The star: toggles the favourite for the booster's kind and repaints its rows and the tab counts.
    private static void Mark(RowArt r)
    {
        bool nowOn = Settings.ToggleFavourite(r.E.Kind);
        _changes++;
        // A favourite belongs to a booster's kind, so every row of that kind is repainted. There
        // is no `Fill`, so the layout doesn't shift under the cursor. In the Favourites view, an
        // unstarred row stays until the next fill.
        foreach (RowArt x in Rows) if (x.E.Kind == r.E.Kind) Paint(x);
        // The favourites tab's count is a lambda, so repainting the tab is enough to update it.
        foreach (TabArt t in TabArts) PaintTab(t);
        Plugin.L.LogInfo($"organizer: {Words.Plain(r.E.Name + " " + r.E.Body)} {(nowOn ? "is a favourite" : "is no longer a favourite")}");
    }

    // Drops one's own booster on a second press within a few seconds, taking it off first when worn.
    private static void Drop(RowArt r)
    {
        Entry e = r.E;
        if (_for != null || e.Mine || Settings.All.On) return;
        // A first press, or a press after the time has run out, arms this row for `ArmedFor` (4)
        // unscaled seconds and repaints every drop button. Only one row ever shows CONFIRM, and
        // pressing another row's button moves the arming there.
        if (_armed != e.Id || Time.unscaledTime >= _armedUntil) { _armed = e.Id; _armedUntil = Time.unscaledTime + ArmedFor; foreach (RowArt x in Rows) if (x.DropBg != null) Paint(x); return; }
        _armed = 0u;
        // A worn booster is taken off before it is dropped.
        if (e.On) PersistentInventoryManager.UnPrepareBoosterImplant(e.Category);
        PersistentInventoryManager.DropBoosterImplant(e.Id);
        // A dropped id must not be touched when the page closes.
        Seen.Remove(e.Id);
        _changes++;
        Plugin.L.LogInfo($"organizer: {Words.Plain(e.Name + " " + e.Body)} dropped (your own, DROP twice)");
        Fill();
    }

    private static void Touch(uint id)
    {
        try { PersistentInventoryManager.TouchBoosterImplant(id); }
        catch (Exception e) { if (_errors++ < 10) Plugin.L.LogWarning($"organizer: a booster not marked seen: {e.Message}"); }
        // `Seen` is removed even when the call fails, so a failing id is not tried again at close.
        Seen.Remove(id);   // forgotten however that call went
    }

    // ---- the end of it ------------------------------------------------------------------------------------------------

    // Whether the popup up is the one the page is in.
    private static bool Showing(out GlobalPopupMessageGuiLayer layer)
    {
        layer = GuiManager.GlobalPopupMessageLayer;
        // Here Unity's null check does apply, so a destroyed popup is not showing.
        if (_popup == null) return false;
        CM_GlobalPopup on = layer != null ? layer.Popup : null;
        // Il2Cpp wrappers are compared by native pointer. The popup must also be the one the layer
        // currently shows, and it must be active.
        return _popup != null && _popup.gameObject.activeInHierarchy && on != null && on.Pointer == _popup.Pointer;
    }

    private static void Closed()
    {
        _popup = null;
        _bar = null;
        _for = null;
        _keys = null;
        _armed = 0u;
        Made.Clear();
        Hits.Clear();
        Rows.Clear();
        TabArts.Clear();
        // This is counted before the touching empties the set.
        int seen = Seen.Count;
        // The loop runs over a copy, since `Touch` removes each id from `Seen` while it goes.
        foreach (uint id in Seen.ToList()) Touch(id);
        Plugin.L.LogInfo($"organizer: closed ({_changes} changes{(seen > 0 ? $", {seen} new boosters seen" : "")})");
    }

    // ---- plain data ------------------------------------------------------------------------------------------------------

    private sealed class Entry
    {
        /// <summary>
        /// Favourites are kept per `Kind`.
        /// </summary>
        public string Kind, Name, Body;
        public uint Id;
        public bool Mine, On, New;
        public bool Unending;
        public int Uses;
        public float Worth;
        public BoosterImplantCategory Category;
        public GameData.BoosterEffectCategory Effect;
    }

    private sealed class Cell { public string Head; public int HeadCount; public bool More; public Entry E; }

    private sealed class Hit { public CM_Item Item; public Action<bool> Lit; public bool Was; public string Name; }

    private sealed class RowArt
    {
        public Entry E;
        public SpriteRenderer Bg, Edge, Star, DropBg;
        public CM_Item Body;
        public TextMeshPro DropText;
        public bool LitBody, LitStar, LitDrop;
        public bool Lit => LitBody || LitStar || LitDrop;
    }

    private sealed class TabArt { public SpriteRenderer Bg, Under; public TextMeshPro Text; public Func<string> Label; public bool On; public bool Lit; }

    /// <summary>Someone else's boosters: their name, what they wear and putting one on, and their pad if they have one.</summary>
    internal sealed class Someone
    {
        public string Name;
        /// <summary>
        /// Given a category, this returns the worn booster's instance id, or 0 for none.
        /// </summary>
        public Func<int, uint> Wears;
        /// <summary>
        /// Called with a category and an instance id; an id of 0 takes the worn one off.
        /// </summary>
        public Action<int, uint> Wear;
        public InControl.InputDevice Pad;
    }

    // ---- the booster rack opening the page instead of the game's list ---------------------------------------------

    /// <summary>
    /// Opens the page in place of the game's booster list for the local player's own bar; where it can't open, the
    /// game's list does.
    /// </summary>
    [HarmonyPatch(typeof(CM_PlayerLobbyBar), "ShowBoosterImplantSelect", typeof(BoosterImplantCategory), typeof(int))]
    private static class Instead
    {
        private static bool Prefix(CM_PlayerLobbyBar __instance, BoosterImplantCategory category)
        {
            try
            {
                // Only the local player's own bar is taken over. Other bars keep the game's list.
                if (!Own(__instance)) return true;
                // Returning false makes Harmony skip the game's method.
                if (IsOpen) return false;   // already open, whatever the method asked for
                __instance.HidePopup();
                // Where the page can't open, true lets the game's list open instead.
                if (!Open(__instance, (int)category, null)) return true;
                if (!_insteadSaid) { _insteadSaid = true; Plugin.L.LogInfo("organizer: the booster page opened in place of the game's booster list"); }
                return false;
            }
            catch (Exception e)
            {
                if (_errors++ < 10) Plugin.L.LogError($"organizer: the page in place of the list: {e}");
                return !IsOpen;   // open already: the game's list is not to open beside it
            }
        }
    }

    private readonly struct Box
    {
        public readonly float X0, Y0, X1, Y1;
        /// <summary>
        /// The corners are sorted, so W and H are never negative. A negative `Inset` widens the
        /// box.
        /// </summary>
        public Box(float x0, float y0, float x1, float y1) { X0 = Math.Min(x0, x1); Y0 = Math.Min(y0, y1); X1 = Math.Max(x0, x1); Y1 = Math.Max(y0, y1); }
        public float W => X1 - X0;
        public float H => Y1 - Y0;
        public float Cx => (X0 + X1) * 0.5f;
        public float Cy => (Y0 + Y1) * 0.5f;
        public Box With(Box o) => new(Math.Min(X0, o.X0), Math.Min(Y0, o.Y0), Math.Max(X1, o.X1), Math.Max(Y1, o.Y1));
        public Box Inset(float dx, float dy) => new(X0 + dx, Y0 + dy, X1 - dx, Y1 - dy);
    }

    private enum View { Favourites, All, }
}
