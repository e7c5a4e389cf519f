/*
 * Reorders the lobby's booster selection popup and reworks its details box. While the game's popup
 * method runs, the Shown patch puts a sorted copy of one category's inventory in place of the
 * game's list and raises that category's limit, and its finalizer restores both. During that
 * build, entries get a label, a favourite mark and an unlimited-uses text. A details refresh
 * records the selected booster, which lets the SetInfoBox prefix turn the second button into a
 * favourite toggle and keep the game's text for a separate drop button. Toggling a favourite or
 * dropping a booster closes the popup and builds it again in the new order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Core.Logging.Interpolation;
using CellMenu;
using DropServer.BoosterImplants;
using GameData;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SNetwork;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace Boosters;

// Reorders the lobby's booster selection list (favourites first, then by name), labels the
// entries, shows unlimited uses, and puts favourite marking and dropping on the details box.
internal static partial class Lists
{
    // The longest intro delay an entry gets while the list is ours.
    private const float MaxIntro = 0.6f;

    /// <summary>
    /// Used both on the list entry and in the details box whenever Unending holds.
    /// </summary>
    private const string Unlimited = "[unlimited uses]";

    /// <summary>
    /// Counts builds whose list is swapped and not yet restored; Shown's prefix raises it, its
    /// finalizer lowers it, and Quick and Swapped read it.
    /// </summary>
    private static int _swaps;

    /// <summary>
    /// Shared by every patch here, so only the first ten errors are logged in all.
    /// </summary>
    private static int _errors;

    /// <summary>
    /// True only inside ShowAgain's call back into the game, so that build is always logged.
    /// </summary>
    private static bool _reopening;
    /// <summary>
    /// Only the first entry ever loaded has its name measured and logged.
    /// </summary>
    private static int _measured;

    // The game's list of one category while it is swapped for the ordered one.
    private sealed class Stand
    {
        /// <summary>
        /// The game's category model whose Inventory is swapped out and back.
        /// </summary>
        public BoosterImplantInventoryModel.Category Cat;
        /// <summary>
        /// The game's own list, put back by the finalizer.
        /// </summary>
        public Il2CppSystem.Collections.Generic.List<BoosterImplantInventoryItem> Real;

        /// <summary>
        /// Index into the game's per-category limit array.
        /// </summary>
        public int Category;
        /// <summary>
        /// -1 means the limit was not raised; otherwise the game's value to restore.
        /// </summary>
        public int Limit = -1;
        /// <summary>
        /// Set only once the ordered list is in place, so the finalizer undoes only what happened.
        /// </summary>
        public bool Swapped;
    }

    /// <summary>
    /// Worked out once, from the first name text that needs a mark, and reused afterwards.
    /// </summary>
    private static string _star;

    // What the details box is being refreshed for.
    private static BoosterImplant _details;
    /// <summary>
    /// The game's own second-button text, captured by Button during a refresh and handed to
    /// DropButton by the Details postfix.
    /// </summary>
    private static string _dropText;
    /// <summary>
    /// Set when Button relabels the second button; Favourite's prefix reads it to decide whether a
    /// press is ours.
    /// </summary>
    private static bool _favouriteButton;
    /// <summary>
    /// One log counter per category index, so each category logs its first three openings.
    /// </summary>
    private static readonly int[] Said = new int[3];
    /// <summary>
    /// The drop button's placement is logged once.
    /// </summary>
    private static bool _dropSaid;

    /// <summary>
    /// True while any popup build is using an ordered list.
    /// </summary>
    public static bool Swapped => _swaps > 0;

    /// <summary>
    /// Builds a new list, leaving the game's list intact for the finalizer to restore. The mod's
    /// own boosters go first only when the All setting is on and the game's list already holds the
    /// first of them. Game items are then added, skipping empty ones and the mod's own; when the
    /// mod's list is in front, only prepared game items are kept.
    /// </summary>
    private static Il2CppSystem.Collections.Generic.List<BoosterImplantInventoryItem> Ordered(
      Il2CppSystem.Collections.Generic.List<BoosterImplantInventoryItem> real, int c, out int favourites)
    {
        List<BoosterImplantInventoryItem> entries = new List<BoosterImplantInventoryItem>();

        IReadOnlyList<BoosterImplantInventoryItem> own = Inventory.Of(c);

        bool ownFront = Settings.All.On && own.Count > 0 && real.Contains(own[0]);

        if (ownFront)
            entries.AddRange(own);

        for (int i = 0; i < real.Count; i++)
        {
            BoosterImplantInventoryItem it = real[i];
            // Mod items are skipped here because the front block already holds them, or because
            // they are not wanted.
            if (it == null || it.Implant == null || Inventory.IsMine(it.InstanceId))
                continue;

            if (ownFront && !it.Prepared)
                continue;

            entries.Add(it);
        }

        // Sort keys: favourites first, then label ignoring case, then higher Worth, then more
        // uses, then lower instance id, so equal boosters always come out in the same order. Two
        // "x - hp" boosters worth 0.3 and 0.1 list the 0.3 one first.
        List<(BoosterImplantInventoryItem Item, bool Fav, string Label, float Worth)> withKeys = entries
          .Select(it => (Item: it, Fav: Settings.IsFavourite(Inventory.Kind(it.Implant)),
                         Label: Label(it.Implant, false), Worth: Worth(it.Implant)))
          .OrderBy(x => x.Fav ? 0 : 1)
          .ThenBy(x => x.Label, StringComparer.OrdinalIgnoreCase)
          .ThenByDescending(x => x.Worth)
          .ThenByDescending(x => x.Item.Implant.Uses)
          .ThenBy(x => x.Item.InstanceId)
          .ToList();
        // Used only in the log line.
        favourites = withKeys.Count(x => x.Fav);

        Il2CppSystem.Collections.Generic.List<BoosterImplantInventoryItem> ordered =
          new Il2CppSystem.Collections.Generic.List<BoosterImplantInventoryItem>();
        foreach (var x in withKeys)
            ordered.Add(x.Item);
        return ordered;
    }

    // How rich a booster is: the sum of its effects' values less one, so a drawback counts against it.
    internal static float Worth(BoosterImplant b)
    {
        // Effects 1.2 and 0.9 give 0.2 + (-0.1) = 0.1; a booster with no effects is worth 0.
        float s = 0f;
        var effects = b.Effects;
        for (int i = 0; effects != null && i < effects.Length; i++)
            s += effects[i].Value - 1f;

        return s;
    }

    // The booster's name followed by the short names of its effects and conditions.
    public static string Label(BoosterImplant b, bool rich)
    {
        if (b == null)
            return "";

        List<string> shorts = new List<string>();
        var effects = b.Effects;
        for (int i = 0; effects != null && i < effects.Length; i++)
        {
            // Effects whose short name is empty are left out; one with a value below 1, such as
            // 0.8, gets a leading "-".
            string s = BoosterImplantTemplateDataBlock.GetEffectPublicShortName(effects[i].Id);
            if (!string.IsNullOrEmpty(s))
                shorts.Add(effects[i].Value < 1f ? "-" + s : s);
        }

        var conds = b.Conditions;
        for (int i = 0; conds != null && i < conds.Length; i++)
        {
            string c = BoosterImplantTemplateDataBlock.GetConditionPublicShortName(conds[i]);
            if (!string.IsNullOrEmpty(c))
                shorts.Add(c);
        }

        string name = BoosterImplantTemplateDataBlock.GetPublicName(b.TemplateId);
        string tags = string.Join(" ", shorts);

        // Name "A" with tags "x y" gives "A - <lowercase>x y</lowercase>" for display and "a - x
        // y" as the plain form used for sorting and logs.
        return rich ? name + " - <lowercase>" + tags + "</lowercase>" : (name + " - " + tags).ToLowerInvariant();
    }

    // Whether the booster's uses are unlimited.
    public static bool Unending(BoosterImplant b)
    {
        // The mod's own boosters are always unlimited; when the Infinite setting is on, every
        // booster is.
        return b != null && (Inventory.IsMine(b.InstanceId) || Settings.Infinite.On);
    }

    // The favourites' mark: a star where the font has one, else an asterisk.
    private static string Star(TextMeshPro text)
    {
        if (_star != null)
            return _star;

        bool hasStar = false;
        try
        {
            // Any exception leaves hasStar false, so an asterisk is used.
            hasStar = text.font != null && text.font.HasCharacter('\u2605', true, false);
        }
        catch { }

        _star = "<color=orange>" + (hasStar ? "\u2605" : "*") + "</color>";
        Plugin.L.LogInfo(
          $"list: favourites marked with {(hasStar ? "a star" : "* (the font has no star)")}");
        return _star;
    }

    /// <summary>
    /// Maps each of the game's second buttons, by native pointer, to the copy made for it; it is
    /// cleared once it holds more than 20.
    /// </summary>
    private static readonly Dictionary<IntPtr, CM_Item> DropOf = new Dictionary<IntPtr, CM_Item>();

    /// <summary>
    /// Logs the first entry name's box size, the size it needs and its fit settings; a failure is
    /// logged, not thrown.
    /// </summary>
    private static void Measure(TextMeshPro t)
    {
        try
        {
            var box = t.rectTransform != null ? t.rectTransform.rect : default(Rect);
            var need = t.GetPreferredValues(t.text);
            Plugin.L.LogInfo($"list: an entry's name '{t.text}': box {box.width:0.#}x{box.height:0.#}, needs {need.x:0.#}x{need.y:0.#}, " +
              $"font size {t.fontSize:0.#}, auto size {t.enableAutoSizing}, wrapping {t.enableWordWrapping}, overflow {t.overflowMode}");
        }
        catch (Exception ex)
        {
            Plugin.L.LogInfo($"list: an entry's name not measured: {ex.Message}");
        }
    }

    // A copy of the details box's second button, placed above it, that drops the booster.
    private static void DropButton(CM_PlayerLobbyBar bar, CM_ScrollWindowInfoBox box, string text)
    {
        CM_Item game = box.m_infoRejectButton;
        if (game == null)
            return;

        // The copy is shown only when there is drop text and the game's own button is active.
        bool want = !string.IsNullOrEmpty(text) && game.gameObject.activeSelf;

        CM_Item mine;
        DropOf.TryGetValue(game.Pointer, out mine);

        // WasCollected means the copy's native object is gone, so a new one is made, but only if
        // it is wanted.
        if (mine == null || mine.WasCollected)
        {
            if (!want)
                return;

            GameObject go = UnityEngine.Object.Instantiate(game.gameObject, game.transform.parent);
            go.name = "Boosters drop button";
            mine = go.GetComponent<CM_Item>();
            if (mine == null)
            {
                UnityEngine.Object.Destroy(go);
                return;
            }

            // A fresh UnityEvent replaces the press listeners copied from the game's button, so a
            // press only runs DropNow.
            mine.m_onBtnPress = new UnityEngine.Events.UnityEvent();
            mine.OnBtnPressCallback += DelegateSupport.ConvertDelegate<Il2CppSystem.Action<int>>(new Action<int>((_) => DropNow(bar)));
            // Stale entries from earlier popups are dropped all at once.
            if (DropOf.Count > 20)
                DropOf.Clear();
            DropOf[game.Pointer] = mine;
        }

        if (mine.gameObject.activeSelf != want)
            mine.gameObject.SetActive(want);

        if (!want)
            return;

        var timed = mine.TryCast<CM_TimedButton>();
        if (timed != null)
            timed.SetText(text);
        else
            mine.SetText(text);

        float height = 0f;
        BoxCollider2D collider = game.GetComponent<BoxCollider2D>() ?? game.GetComponentInChildren<BoxCollider2D>(true);
        if (collider != null)
        {
            // The collider's height converted into the parent's local space; a height of 40 with
            // collider scale 2 and parent scale 1 gives 80. The 0.0001 floor keeps the division
            // finite.
            height = collider.size.y * Math.Abs(collider.transform.lossyScale.y / Math.Max(Math.Abs(game.transform.parent.lossyScale.y), 0.0001f));
        }

        // Under 5 counts as no usable size; the RectTransform height is tried next, and 60 is the
        // last fallback.
        if (height < 5f)
        {
            RectTransform rect = game.transform.TryCast<RectTransform>();
            if (rect != null)
                height = rect.sizeDelta.y * Math.Abs(game.transform.localScale.y);
        }

        if (height < 5f)
            height = 60f;

        Vector3 p = game.transform.localPosition;
        // Placed 1.3 heights above the game's button; a height of 60 puts it 78 units higher.
        mine.transform.localPosition = new Vector3(p.x, p.y + height * 1.3f, p.z);

        if (!_dropSaid)
        {
            _dropSaid = true;
            Plugin.L.LogInfo($"list: Drop Booster has a button of its own, {height * 1.3f:0} above the second (now the favourite's) at {p.x:0},{p.y:0}");
        }
    }

    // Drops the selected booster and opens the list again.
    private static void DropNow(CM_PlayerLobbyBar bar)
    {
        try
        {
            var sel = bar != null ? bar.selectedBoosterImplantItem : null;
            var b = sel != null && !sel.IsEmpty && !sel.IsPreview ? sel.BoosterImplant : null;
            // The mod's own boosters are never dropped this way.
            if (b == null || Inventory.IsMine(b.InstanceId))
                return;

            // Category and label are read before the drop for the log line and the reopen.
            BoosterImplantCategory category = b.Category;
            string name = Label(b, false);
            sel.DropBoosterImplant();
            Plugin.L.LogInfo($"list: {name} dropped (Drop Booster)");
            // Id 0 reopens the list with nothing selected.
            ShowAgain(bar, category, 0);
        }
        catch (Exception ex)
        {
            if (_errors++ < 10)
                Plugin.L.LogError($"list: a drop: {ex}");
        }
    }

    private static void Reopen(CM_PlayerLobbyBar bar, BoosterImplant b)
    {
        // Reopens the list with the same booster selected, so a toggle stays on it.
        ShowAgain(bar, b.Category, b.InstanceId);
    }

    // Closes the popup and opens the category's list again, selecting the given booster if any.
    public static void ShowAgain(CM_PlayerLobbyBar bar, BoosterImplantCategory category, uint id)
    {
        if (bar == null)
            return;

        SNet_Player player = bar.m_player;
        // The current selection and popup are cleared before the list is built again.
        bar.UnSelect();
        bar.HidePopup();
        // Marks the build for Shown's log; finally clears it even if the game's call throws.
        _reopening = true;
        try
        {
            // A nonzero id is passed as the second argument, otherwise -1.
            int index = id != 0 ? (int)id : -1;
            // The local player or no player gets the selection list; another player gets the team
            // view.
            if (player == null || player.IsLocal)
                bar.ShowBoosterImplantSelect(category, index);
            else
                bar.ShowBoosterImplantTeamView(category, player);
        }
        finally
        {
            _reopening = false;
        }

        // Selection runs after the build, since the slots exist only then.
        if (id != 0)
            Select(bar, id);
    }

    // Selects the list's slot holding the given booster, as a click on it would, and fills the
    // details box for it.
    private static void Select(CM_PlayerLobbyBar bar, uint id)
    {
        CM_ScrollWindow popup = bar.m_popupScrollWindow;
        if (popup == null)
            return;
        // Inactive slots are searched too; the first slot holding the id wins.
        foreach (CM_BoosterImplantSlotItem slot in popup.GetComponentsInChildren<CM_BoosterImplantSlotItem>(true))
        {
            if (slot != null && !slot.IsEmpty && slot.BoosterImplant != null && slot.BoosterImplant.InstanceId == id)
            {
                bar.selectedBoosterImplantItem = slot;
                bar.RefreshBoosterImplantInfo();
                return;
            }
        }
    }

    // The selected booster, if it is one of the mod's own.
    private static BoosterImplant Marked(CM_BoosterImplantSlotItem sel)
    {
        // Empty and preview slots count as no selection.
        BoosterImplant b = sel != null && !sel.IsEmpty && !sel.IsPreview ? sel.BoosterImplant : null;
        return b != null && Inventory.IsMine(b.InstanceId) ? b : null;
    }

    private static void Toggle(BoosterImplant b)
    {
        // Favourites are keyed by Inventory.Kind, so every booster of that kind shares the mark;
        // the returned value is the new state.
        bool wanted = Settings.ToggleFavourite(Inventory.Kind(b));
        Plugin.L.LogInfo($"list: {Label(b, false)} {(wanted ? "is a favourite" : "is no longer a favourite")}");
    }

    // Swaps the game's list for the ordered one while the popup is built.
    [HarmonyPatch(typeof(CM_PlayerLobbyBar), nameof(CM_PlayerLobbyBar.UpdateBoosterSelectionPoup))]
    [HarmonyPriority(Priority.Last)]
    private static class Shown
    {
        /// <summary>
        /// A null __state means nothing was changed, and the finalizer then does nothing.
        /// </summary>
        private static void Prefix(CM_PlayerLobbyBar __instance, BoosterImplantCategory category,
          out Stand __state)
        {
            __state = null;
            try
            {
                Inventory.Ensure(false);

                PersistentInventoryManager persist = PersistentInventoryManager.Current;
                Il2CppReferenceArray<BoosterImplantInventoryModel.Category> categories =
                  persist != null && persist.m_boosterImplantInventory != null ? persist.m_boosterImplantInventory.Categories : null;

                int c = (int)category;
                // A missing inventory or an index out of range leaves the game's list in place.
                if (categories == null || c < 0 || c >= categories.Length || categories[c] == null ||
                    categories[c].Inventory == null)
                {
                    return;
                }

                Stand stand = new Stand
                {
                    Cat = categories[c],
                    Real = categories[c].Inventory,
                    Category = c
                };

                int favourites;
                Il2CppSystem.Collections.Generic.List<BoosterImplantInventoryItem> ordered = Ordered(stand.Real, c, out favourites);
                // State is set only after ordering succeeds; an exception before this point leaves
                // nothing to undo.
                __state = stand;

                // The game shows no more entries than its per-category limit; raise it for the moment.
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int> limits = DropServer.BoosterImplants.BoosterImplantConstants.InventoryLimitPerCategory;
                // With a limit of 10 and 14 ordered entries, the limit becomes 14 and 10 is kept
                // for the finalizer.
                if (limits != null && c < limits.Length && ordered.Count > limits[c])
                {
                    stand.Limit = limits[c];
                    limits[c] = ordered.Count;
                }

                stand.Cat.Inventory = ordered;
                stand.Swapped = true;
                _swaps++;
                // Each category logs its first three builds, plus every build started by
                // ShowAgain.
                if (Said[c]++ < 3 || _reopening)
                    Plugin.L.LogInfo($"list: {category}: {ordered.Count} shown ({favourites} favourites" +
                      $"{(stand.Limit >= 0 ? $"; the game's {stand.Limit} slots made {ordered.Count}" : "")})");
            }
            catch (Exception ex)
            {
                if (_errors++ < 10)
                    Plugin.L.LogError($"list: not made the mod's way: {ex}");
            }
        }

        // Puts the game's own list and limit back.
        private static void Finalizer(Stand __state)
        {
            // As a finalizer this runs even when the game's method throws, so the swap is always
            // undone.
            if (__state == null)
                return;

            // The count drops before the restore, so it stays right even if the restore throws.
            if (__state.Swapped)
                _swaps--;

            try
            {
                if (__state.Swapped)
                    __state.Cat.Inventory = __state.Real;

                if (__state.Limit >= 0)
                    DropServer.BoosterImplants.BoosterImplantConstants.InventoryLimitPerCategory[__state.Category] = __state.Limit;
            }
            catch (Exception ex)
            {
                if (_errors++ < 10)
                    Plugin.L.LogError($"list: the game's own list not put back: {ex}");
            }
        }
    }

    // Shortens the entries' intro delay while the list is ours.
    [HarmonyPatch(typeof(CM_LobbyScrollItem), nameof(CM_LobbyScrollItem.PlayIntro))]
    private static class Quick
    {
        private static void Prefix(ref float delay)
        {
            // A delay of 1.5 becomes 0.6 while the list is ours; shorter delays and other lists
            // are left alone.
            if (_swaps > 0 && delay > MaxIntro)
                delay = MaxIntro;
        }
    }

    // The entry's name, with the favourite's mark, and its uses.
    [HarmonyPatch(typeof(CM_BoosterImplantSlotItem), nameof(CM_BoosterImplantSlotItem.LoadData), typeof(BoosterImplant), typeof(bool))]
    private static class Entry
    {
        private static void Postfix(CM_BoosterImplantSlotItem __instance, BoosterImplant boosterImplant)
        {
            if (__instance == null || boosterImplant == null)
                return;

            try
            {
                TextMeshPro name = __instance.m_nameText;
                if (name != null)
                {
                    bool fav = Settings.IsFavourite(Inventory.Kind(boosterImplant));
                    // The star prefix marks a favourite kind; the label keeps the name's case and
                    // lowercases the tags.
                    name.text = (fav ? Star(name) + " " : "") + Label(boosterImplant, true);

                    if (_measured++ == 0)
                        Measure(name);
                }

                TextMeshPro uses = __instance.m_usesText;
                // Only unlimited boosters have their uses text replaced.
                if (uses != null && Unending(boosterImplant))
                    uses.text = Unlimited;
            }
            catch (Exception ex)
            {
                if (_errors++ < 10)
                    Plugin.L.LogError($"list: an entry's name: {ex.Message}");
            }
        }
    }

    // The details box of the selected booster.
    [HarmonyPatch(typeof(CM_PlayerLobbyBar), nameof(CM_PlayerLobbyBar.RefreshBoosterImplantInfo))]
    private static class Details
    {
        private static void Prefix(CM_PlayerLobbyBar __instance)
        {
            // Reset on every refresh so nothing carries over from the last selection.
            _details = null;
            _dropText = null;
            _favouriteButton = false;

            CM_BoosterImplantSlotItem sel = __instance != null ? __instance.selectedBoosterImplantItem : null;
            // Button's prefix reads this during the game's SetInfoBox call inside the refresh.
            if (sel != null && !sel.IsEmpty && !sel.IsPreview)
                _details = sel.BoosterImplant;
        }

        private static void Postfix(CM_PlayerLobbyBar __instance)
        {
            BoosterImplant b = _details;
            try
            {
                CM_ScrollWindow popup = __instance.m_popupScrollWindow;
                CM_ScrollWindowBoosterInfoBox box = popup != null && popup.InfoBox != null ? popup.InfoBox.TryCast<CM_ScrollWindowBoosterInfoBox>() : null;
                if (box == null)
                    return;

                // A null text hides the drop button; mod boosters and refreshes with no captured
                // text get none.
                DropButton(__instance, box, b != null && !Inventory.IsMine(b.InstanceId) ? _dropText : null);

                TextMeshPro uses = box.m_useCountText;
                if (b != null && Unending(b) && uses != null)
                    uses.text = $"<color=#{ColorExt.GetBoosterUsesColorString(1f)}>{Unlimited}</color>";
            }
            catch (Exception ex)
            {
                if (_errors++ < 10)
                    Plugin.L.LogError($"list: a booster's details: {ex.Message}");
            }
        }

        private static void Finalizer()
        {
            // Cleared after the refresh so a SetInfoBox call outside one leaves Button inactive.
            _details = null;
        }
    }

    // The details box's second button becomes the favourite button; its own text goes to the drop button.
    [HarmonyPatch(typeof(CM_ScrollWindowInfoBox), nameof(CM_ScrollWindowInfoBox.SetInfoBox))]
    [HarmonyPriority(Priority.Last)]
    private static class Button
    {
        private static void Prefix(ref string rejectText)
        {
            BoosterImplant b = _details;
            if (b == null)
                return;

            bool mine = Inventory.IsMine(b.InstanceId);
            bool hasText = !string.IsNullOrEmpty(rejectText);
            // A game booster is relabelled only when the game shows a second button and
            // Favourite's patch is active; otherwise the button keeps its own text and action.
            if (!mine && (!hasText || !Favourite.On))
                return;

            // The mod's own boosters cannot be dropped, so no drop text is kept for them.
            if (!mine)
                _dropText = rejectText;

            // The label shows what a press will do, based on the current favourite state.
            rejectText = Settings.IsFavourite(Inventory.Kind(b)) ? "Remove Favourite" : "Add to Favourites";
            _favouriteButton = true;
        }
    }

    // For the mod's own boosters the slot's drop marks a favourite instead.
    [HarmonyPatch(typeof(CM_BoosterImplantSlotItem), nameof(CM_BoosterImplantSlotItem.DropBoosterImplant))]
    private static class Guard
    {
        private static bool Prefix(CM_BoosterImplantSlotItem __instance)
        {
            // Returning true lets the game drop any booster that is not the mod's own.
            BoosterImplant b = __instance != null && !__instance.IsEmpty ? __instance.BoosterImplant : null;
            if (b == null || !Inventory.IsMine(b.InstanceId))
                return true;

            try
            {
                // Previews are not toggled, but the game's drop is still skipped for them.
                if (Marked(__instance) != null)
                    Toggle(b);
            }
            catch (Exception ex)
            {
                if (_errors++ < 10)
                    Plugin.L.LogError($"list: a favourite: {ex}");
            }
            // False skips the game's drop for the mod's boosters.
            return false;
        }
    }

    // The details box's second button, when it is the favourite button, toggles the favourite and
    // opens the list again in the new order.
    [HarmonyPatch]
    private static class Favourite
    {
        /// <summary>
        /// The method name searched for among CM_PlayerLobbyBar's nested types; it must take one
        /// int.
        /// </summary>
        private const string Lambda = "_ShowBoosterImplantSelect_b__4";

        public static bool On { get; private set; }
        private static bool _looked;
        private static MethodBase _target;

        private static MethodBase TargetMethod()
        {
            // The lookup runs once, and its result, found or not, is reused.
            if (_looked)
                return _target;
            _looked = true;

            foreach (Type t in typeof(CM_PlayerLobbyBar).GetNestedTypes(AccessTools.all))
            {
                var m = t.GetMethod(Lambda, AccessTools.allDeclared, null, new[] { typeof(int) }, null);
                if (m != null)
                    return _target = m;
            }
            return null;
        }

        private static bool Prepare()
        {
            // False makes Harmony skip this patch, and On also keeps Button from relabelling game
            // boosters.
            On = TargetMethod() != null;
            if (!On)
                Plugin.L.LogWarning($"list: the details box's second button ({Lambda}) not found: favourites are marked through the slot's drop instead, for the mod's boosters only (the list opens again in the new order)");
            return On;
        }

        private static bool Prefix(CM_PlayerLobbyBar.__c__DisplayClass141_0 __instance)
        {
            CM_PlayerLobbyBar bar = __instance != null ? __instance.__4__this : null;
            CM_BoosterImplantSlotItem sel = bar != null ? bar.selectedBoosterImplantItem : null;
            BoosterImplant b = sel != null && !sel.IsEmpty && !sel.IsPreview ? sel.BoosterImplant : null;
            // The game's own action runs unless the button was relabelled or the booster is the
            // mod's own.
            if (b == null || (!_favouriteButton && !Inventory.IsMine(b.InstanceId)))
                return true;

            try
            {
                Toggle(b);
                // Reopening shows the new order with the same booster still selected.
                Reopen(bar, b);
            }
            catch (Exception ex)
            {
                if (_errors++ < 10)
                    Plugin.L.LogError($"list: a favourite: {ex}");
            }
            return false;
        }
    }
}
