// Stand-in for the game's own assemblies: its data blocks, booster inventory, lobby bar, popups
// and settings page, as plain objects that the example and tests fill. It keeps the game's state
// and does the game's plain bookkeeping (wear, drop, rebuild); it holds none of the plug-in's rules.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using CellMenu;
using GameData;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using NoInline = System.Runtime.CompilerServices.MethodImplAttribute;

namespace GameData
{
    public enum BoosterImplantCategory { Muted, Bold, Aggressive }
    public enum BoosterEffectCategory { Regular, Health, Weapon }

    public class GameDataBlockBase<T> : Il2CppSystem.Object where T : GameDataBlockBase<T>
    {
        public static readonly List<T> Blocks = new();
        public uint persistentID;
        public bool internalEnabled = true;
        public static T[] GetAllBlocks() => Blocks.ToArray();
        public static T GetBlock(uint id) => Blocks.FirstOrDefault(b => b.persistentID == id);
    }

    public class BoosterImplantEffectInstance : Il2CppSystem.Object
    {
        public uint BoosterImplantEffect;
        public float MinValue, MaxValue;
    }

    public class BoosterImplantEffectDataBlock : GameDataBlockBase<BoosterImplantEffectDataBlock>
    {
        public string PublicShortName = "", Description = "";
    }

    public class BoosterImplantConditionDataBlock : GameDataBlockBase<BoosterImplantConditionDataBlock>
    {
        public string PublicShortName = "", Description = "";
    }

    public class BoosterImplantTemplateDataBlock : GameDataBlockBase<BoosterImplantTemplateDataBlock>
    {
        public string PublicName = "";
        public bool Deprecated;
        public BoosterImplantCategory ImplantCategory;
        public BoosterEffectCategory MainEffectType;
        public Vector2 DurationRange;
        public Il2CppSystem.Collections.Generic.List<BoosterImplantEffectInstance> Effects = new();
        public Il2CppSystem.Collections.Generic.List<Il2CppSystem.Collections.Generic.List<BoosterImplantEffectInstance>> RandomEffects = new();
        public Il2CppSystem.Collections.Generic.List<uint> Conditions = new(), RandomConditions = new();

        public static string GetPublicName(uint templateId) => GetBlock(templateId)?.PublicName ?? "";
        public static string GetEffectPublicShortName(uint id) => BoosterImplantEffectDataBlock.GetBlock(id)?.PublicShortName ?? "";
        public static string GetConditionPublicShortName(uint id) => BoosterImplantConditionDataBlock.GetBlock(id)?.PublicShortName ?? "";
        public static string GetImplantCategoryPublicName(BoosterImplantCategory c, bool plural) => c.ToString();
    }
}

namespace DropServer.BoosterImplants
{
    public struct BoosterImplantEffect
    {
        public uint Id;
        public float Param;
    }

    public class BoosterImplantInventoryItem : Il2CppSystem.Object
    {
        public uint Id, TemplateId, Flags;
        public int UsesRemaining;
        public Il2CppStructArray<BoosterImplantEffect> Effects;
        public Il2CppStructArray<uint> Conditions;
    }

    public static class BoosterImplantConstants
    {
        public static Il2CppStructArray<int> InventoryLimitPerCategory = new(new[] { 10, 10, 10 });
    }
}

namespace SNetwork
{
    public class SNet_Player : Il2CppSystem.Object
    {
        public string NickName = "";
        public bool IsLocal => SNet.LocalPlayer is { } me && me.Pointer == Pointer;
    }

    public static class SNet
    {
        public static SNet_Player LocalPlayer;
    }
}

namespace Localization
{
    /// The game's texts by id; UpdateAllTexts puts every text item back to its text.
    public static class Text
    {
        public static readonly Dictionary<uint, string> Texts = new();
        internal static readonly List<(CM_Item item, uint id)> Shown = new();
        public static string Get(uint id) => Texts.TryGetValue(id, out var s) ? s : $"#{id}";
        [NoInline(MethodImplOptions.NoInlining)]
        public static void UpdateAllTexts()
        {
            foreach (var (item, id) in Shown) if (item != null) item.SetText(Get(id));
        }
    }
}

public enum eSettingsSubMenuId { SettingsMenu_Display = 1, SettingsMenu_Controls, SettingsMenu_KeyMapping, SettingsMenu_GamePadMapping }
public interface iSettingsFieldData { }
public enum PopupType { OkOnly }

public class BoosterImplant : Il2CppSystem.Object
{
    public struct Effect
    {
        public uint Id;
        public float Value;
    }

    public uint InstanceId, TemplateId;
    public int Uses;
    public BoosterImplantCategory Category;
    public Il2CppStructArray<Effect> Effects;
    public Il2CppStructArray<uint> Conditions;
    public BoosterImplantTemplateDataBlock Template => BoosterImplantTemplateDataBlock.GetBlock(TemplateId);
}

public class BoosterImplantInventoryItem : Il2CppSystem.Object
{
    public BoosterImplantInventoryItem(DropServer.BoosterImplants.BoosterImplantInventoryItem data)
    {
        var effects = new Il2CppStructArray<BoosterImplant.Effect>(data.Effects?.Length ?? 0);
        for (int i = 0; i < effects.Length; i++) effects[i] = new BoosterImplant.Effect { Id = data.Effects[i].Id, Value = data.Effects[i].Param };
        Implant = new BoosterImplant
        {
            InstanceId = data.Id, TemplateId = data.TemplateId, Uses = data.UsesRemaining, Effects = effects,
            Conditions = data.Conditions ?? new Il2CppStructArray<uint>(0),
            Category = BoosterImplantTemplateDataBlock.GetBlock(data.TemplateId)?.ImplantCategory ?? default,
        };
    }
    public BoosterImplant Implant;
    public uint InstanceId => Implant.InstanceId;
    public bool Prepared, Touched;
}

public class BoosterImplantInventoryModel : Il2CppSystem.Object
{
    public class Category : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.List<BoosterImplantInventoryItem> Inventory = new();
    }
    public Il2CppReferenceArray<Category> Categories = new(new[] { new Category(), new Category(), new Category() });
}

public static class GameStateManager
{
    public static bool IsInExpedition;
}

public static class ColorExt
{
    public static string GetBoosterUsesColorString(float fraction) => fraction >= 1f ? "FFFFFF" : "FF5050";
}

public class PersistentInventoryManager : Il2CppSystem.Object
{
    public static PersistentInventoryManager Current;
    /// The account's boosters as the server has them; a commit rebuilds the category lists from these.
    public readonly List<BoosterImplantInventoryItem> Owned = new();
    public BoosterImplantInventoryModel m_boosterImplantInventory = new();
    public Il2CppSystem.Action OnActiveBoosterImplantsChanged, OnBoosterImplantInventoryChanged;

    static IEnumerable<BoosterImplantInventoryItem> All()
        => Current.m_boosterImplantInventory.Categories.SelectMany(c => c.Inventory);

    [NoInline(MethodImplOptions.NoInlining)]
    public void _CommitPendingTransactions_b__36_0()
    {
        for (int c = 0; c < 3; c++)
        {
            var list = new Il2CppSystem.Collections.Generic.List<BoosterImplantInventoryItem>();
            foreach (var item in Owned) if ((int)item.Implant.Category == c) list.Add(item);
            m_boosterImplantInventory.Categories[c].Inventory = list;
        }
    }

    [NoInline(MethodImplOptions.NoInlining)]
    public void OnLevelCleanup()
    {
        foreach (var item in All()) item.Prepared = false;
    }

    public static bool TryGetBoosterImplant(uint instanceId, out BoosterImplantInventoryItem item)
    {
        item = All().FirstOrDefault(i => i.InstanceId == instanceId);
        return item != null;
    }

    public static BoosterImplant GetActiveBoosterImplant(BoosterImplantCategory category)
        => Current.m_boosterImplantInventory.Categories[(int)category].Inventory.FirstOrDefault(i => i.Prepared)?.Implant;

    [NoInline(MethodImplOptions.NoInlining)]
    public static void PrepareBoosterImplantForInjection(uint instanceId)
    {
        if (!TryGetBoosterImplant(instanceId, out var item)) return;
        foreach (var other in Current.m_boosterImplantInventory.Categories[(int)item.Implant.Category].Inventory) other.Prepared = false;
        item.Prepared = true;
        Current.OnActiveBoosterImplantsChanged?.Invoke();
    }

    [NoInline(MethodImplOptions.NoInlining)]
    public static void UnPrepareBoosterImplant(BoosterImplantCategory category)
    {
        foreach (var item in Current.m_boosterImplantInventory.Categories[(int)category].Inventory) item.Prepared = false;
        Current.OnActiveBoosterImplantsChanged?.Invoke();
    }

    public static void DropBoosterImplant(uint instanceId)
    {
        if (!TryGetBoosterImplant(instanceId, out var item)) return;
        Current.Owned.Remove(item);
        Current.m_boosterImplantInventory.Categories[(int)item.Implant.Category].Inventory.Remove(item);
    }

    public static void TouchBoosterImplant(uint instanceId)
    {
        if (TryGetBoosterImplant(instanceId, out var item)) item.Touched = true;
    }
}

public class PopupMessage
{
    public PopupType PopupType;
    public bool BlinkInContent;
    public float BlinkTimeInterval;
    public string Header, UpperText, LowerText;
    public Il2CppSystem.Action OnCloseCallback;
}

public class UI_Camera : Il2CppSystem.Object
{
    public Camera m_camera;
}

public class GlobalPopupMessageGuiLayer : Il2CppSystem.Object
{
    public CM_GlobalPopup Popup;
    public UI_Camera m_guiCamera = new();
}

public static class GuiManager
{
    public static GlobalPopupMessageGuiLayer GlobalPopupMessageLayer = new();
}

/// Shows one popup at a time on the popup layer: a header, an upper and a lower text 1000 x 300 each, and an X.
public static class GlobalPopupMessageManager
{
    static TextMeshPro Text(Transform parent, string name, float y, string text)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshRenderer>();
        var t = go.AddComponent<TextMeshPro>();
        t.rectTransform.sizeDelta = new Vector2(1000f, 300f);
        t.transform.localPosition = new Vector3(0f, y, 0f);
        t.text = text;
        return t;
    }

    public static CM_GlobalPopup ShowPopup(PopupMessage message)
    {
        var layer = GuiManager.GlobalPopupMessageLayer;
        if (layer.Popup != null) return null;
        var go = new GameObject("GlobalPopup");
        var popup = go.AddComponent<CM_GlobalPopup>();
        var texts = new GameObject("Texts");
        texts.transform.SetParent(go.transform, false);
        popup.m_headerText = Text(texts.transform, "Header", 400f, message.Header);
        popup.m_upperText = Text(texts.transform, "Upper", 150f, message.UpperText);
        popup.m_lowerText = Text(texts.transform, "Lower", -150f, message.LowerText);
        var x = new GameObject("CloseButton");
        x.transform.SetParent(go.transform, false);
        x.transform.localPosition = new Vector3(520f, 400f, 0f);
        x.AddComponent<SpriteRenderer>();
        x.AddComponent<BoxCollider2D>().size = new Vector2(40f, 40f);
        popup.m_closeButton = x.AddComponent<CM_Item>();
        popup.m_closeButton.m_onBtnPress.AddListener(HidePopup);
        popup.OnClose = message.OnCloseCallback;
        layer.Popup = popup;
        return popup;
    }

    public static void HidePopup()
    {
        var layer = GuiManager.GlobalPopupMessageLayer;
        var popup = layer.Popup;
        layer.Popup = null;
        if (popup == null) return;
        popup.gameObject.SetActive(false);
        popup.OnClose?.Invoke();
        UnityEngine.Object.Destroy(popup.gameObject);
    }
}

namespace CellMenu
{
    public class CM_TooltipInfo : Il2CppSystem.Object
    {
        public bool UseTooptip;
    }

    public class CM_Item : MonoBehaviour
    {
        public int m_ID;
        public UnityEngine.Events.UnityEvent m_onBtnPress = new();
        public Il2CppSystem.Action<int> OnBtnPressCallback;
        public bool m_hoverSound = true, m_isHovering;
        public CM_TooltipInfo m_tooltipInfo = new();
        public SpriteRenderer m_hoverSprite;
        public Color m_spriteColorOrg, m_spriteColorOut, m_spriteColorOver, m_customSpriteDefaultColor, m_customSpriteHoverColor;
        public Il2CppStructArray<Color> m_textColorOrg = new(1), m_textColorOut = new(1), m_textColorOver = new(1);

        public virtual void SetText(string text)
        {
            var t = GetComponentInChildren<TextMeshPro>(true);
            if (t != null) t.text = text;
        }

        // A copy carries the serialized fields only; the press callback is set in code.
        internal override Component Copy() { var c = (CM_Item)base.Copy(); c.OnBtnPressCallback = null; return c; }

        /// A click on the item, as the game's cursor gives it.
        public void OnBtnPress()
        {
            m_onBtnPress?.Invoke();
            OnBtnPressCallback?.Invoke(m_ID);
        }
    }

    public class CM_TimedButton : CM_Item { }

    public class CM_LobbyScrollItem : CM_Item
    {
        public float IntroDelay;
        [NoInline(MethodImplOptions.NoInlining)]
        public void PlayIntro(float delay) => IntroDelay = delay;
    }

    public class CM_BoosterImplantSlotItem : CM_LobbyScrollItem
    {
        public CM_PlayerLobbyBar Bar;
        public TextMeshPro m_nameText, m_usesText;
        public BoosterImplant BoosterImplant;
        public bool IsPreview;
        public bool IsEmpty => BoosterImplant == null;

        [NoInline(MethodImplOptions.NoInlining)]
        public void LoadData(BoosterImplant boosterImplant, bool preview)
        {
            BoosterImplant = boosterImplant;
            IsPreview = preview;
            m_nameText.text = BoosterImplantTemplateDataBlock.GetPublicName(boosterImplant.TemplateId);
            m_usesText.text = $"{boosterImplant.Uses} uses";
        }

        [NoInline(MethodImplOptions.NoInlining)]
        public void DropBoosterImplant()
        {
            if (BoosterImplant == null) return;
            PersistentInventoryManager.DropBoosterImplant(BoosterImplant.InstanceId);
            BoosterImplant = null;
        }
    }

    public class CM_ScrollWindowInfoBox : MonoBehaviour
    {
        public CM_Item m_infoRejectButton;
        [NoInline(MethodImplOptions.NoInlining)]
        public void SetInfoBox(string header, string text, string acceptText, string rejectText)
        {
            m_infoRejectButton.gameObject.SetActive(!string.IsNullOrEmpty(rejectText));
            m_infoRejectButton.SetText(rejectText);
        }
    }

    public class CM_ScrollWindowBoosterInfoBox : CM_ScrollWindowInfoBox
    {
        public TextMeshPro m_useCountText;
    }

    public class CM_ScrollWindow : CM_Item
    {
        public CM_ScrollWindowInfoBox InfoBox;
    }

    public class CM_GlobalPopup : MonoBehaviour
    {
        public TextMeshPro m_headerText, m_upperText, m_lowerText;
        public CM_Item m_closeButton;
        public Il2CppSystem.Action OnClose;
    }

    public class CM_BoosterIcon : MonoBehaviour
    {
        public class SpriteEffectPair : Il2CppSystem.Object
        {
            public BoosterEffectCategory BoosterEffectCategory;
            public Sprite BasicSprite;
            public Sprite GetSprite(BoosterImplantCategory c) => BasicSprite;
        }
        public class IconRenderer : Il2CppSystem.Object
        {
            public SpriteRenderer Sprite;
        }
        public Sprite m_basicBackground, m_advancedBackground, m_specializedBackground;
        public Il2CppReferenceArray<SpriteEffectPair> m_spriteEffectPairs;
        public IconRenderer m_iconBackgroundRenderer, m_iconForegroundRenderer;
        public float m_activeBackgroundAlpha = 1f, m_activeForegroundAlpha = 1f;
    }

    /// A lobby bar: its booster popup lists the category's boosters (up to the game's limit) with a details box
    /// whose second button drops the selected booster.
    public class CM_PlayerLobbyBar : MonoBehaviour
    {
        public sealed class __c__DisplayClass141_0 : Il2CppSystem.Object
        {
            public CM_PlayerLobbyBar __4__this;
            [NoInline(MethodImplOptions.NoInlining)]
            public void _ShowBoosterImplantSelect_b__4(int id)
            {
                __4__this.selectedBoosterImplantItem?.DropBoosterImplant();
                __4__this.HidePopup();
            }
        }

        public SNetwork.SNet_Player m_player;
        public CM_BoosterImplantSlotItem selectedBoosterImplantItem;
        public CM_ScrollWindow m_popupScrollWindow;
        public bool TeamView;

        public static CM_PlayerLobbyBar Make(SNetwork.SNet_Player player)
        {
            var bar = new GameObject("PlayerLobbyBar").AddComponent<CM_PlayerLobbyBar>();
            bar.m_player = player;
            var window = new GameObject("BoosterPopup");
            window.transform.SetParent(bar.transform, false);
            window.SetActive(false);
            bar.m_popupScrollWindow = window.AddComponent<CM_ScrollWindow>();
            var info = new GameObject("InfoBox");
            info.transform.SetParent(window.transform, false);
            var box = info.AddComponent<CM_ScrollWindowBoosterInfoBox>();
            box.m_useCountText = new GameObject("Uses").AddComponent<TextMeshPro>();
            box.m_useCountText.transform.SetParent(info.transform, false);
            var reject = new GameObject("RejectButton");
            reject.transform.SetParent(info.transform, false);
            reject.AddComponent<BoxCollider2D>().size = new Vector2(200f, 60f);
            new GameObject("Text").AddComponent<TextMeshPro>().transform.SetParent(reject.transform, false);
            box.m_infoRejectButton = reject.AddComponent<CM_TimedButton>();
            bar.m_popupScrollWindow.InfoBox = box;
            return bar;
        }

        public void UnSelect() => selectedBoosterImplantItem = null;
        public void HidePopup() => m_popupScrollWindow.gameObject.SetActive(false);

        [NoInline(MethodImplOptions.NoInlining)]
        public void ShowBoosterImplantSelect(BoosterImplantCategory category, int index)
        {
            TeamView = false;
            var lambda = new __c__DisplayClass141_0 { __4__this = this };
            m_popupScrollWindow.InfoBox.m_infoRejectButton.OnBtnPressCallback = Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<Il2CppSystem.Action<int>>(new Action<int>(lambda._ShowBoosterImplantSelect_b__4));
            UpdateBoosterSelectionPoup(category);
        }

        public void ShowBoosterImplantTeamView(BoosterImplantCategory category, SNetwork.SNet_Player player)
        {
            TeamView = true;
            UpdateBoosterSelectionPoup(category);
        }

        [NoInline(MethodImplOptions.NoInlining)]
        public void UpdateBoosterSelectionPoup(BoosterImplantCategory category)
        {
            var window = m_popupScrollWindow;
            foreach (var old in window.GetComponentsInChildren<CM_BoosterImplantSlotItem>(true)) Destroy(old.gameObject);
            window.gameObject.SetActive(true);
            var list = PersistentInventoryManager.Current.m_boosterImplantInventory.Categories[(int)category].Inventory;
            int limit = DropServer.BoosterImplants.BoosterImplantConstants.InventoryLimitPerCategory[(int)category];
            for (int i = 0; i < list.Count && i < limit; i++)
            {
                var go = new GameObject("BoosterSlot");
                go.transform.SetParent(window.transform, false);
                var slot = go.AddComponent<CM_BoosterImplantSlotItem>();
                slot.Bar = this;
                slot.m_nameText = new GameObject("Name").AddComponent<TextMeshPro>();
                slot.m_nameText.transform.SetParent(go.transform, false);
                slot.m_usesText = new GameObject("Uses").AddComponent<TextMeshPro>();
                slot.m_usesText.transform.SetParent(go.transform, false);
                slot.LoadData(list[i].Implant, false);
                slot.PlayIntro(0.1f * (i + 1));
            }
        }

        [NoInline(MethodImplOptions.NoInlining)]
        public void RefreshBoosterImplantInfo()
        {
            var b = selectedBoosterImplantItem?.BoosterImplant;
            var box = m_popupScrollWindow.InfoBox;
            box.SetInfoBox(b != null ? BoosterImplantTemplateDataBlock.GetPublicName(b.TemplateId) : "", "", "Close", b != null && !TeamView ? "Drop booster" : null);
            if (box is CM_ScrollWindowBoosterInfoBox boosters && b != null) boosters.m_useCountText.text = $"{b.Uses} uses";
        }
    }

    /// The settings page: every submenu gets a window and a menu button named with the game's text.
    public class CM_PageSettings : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<CM_ScrollWindow> m_allSettingsWindows = new();

        public void CreateSubmenu(uint textId, eSettingsSubMenuId id, Il2CppSystem.Collections.Generic.List<iSettingsFieldData> content, bool revertContent, bool wantsToBeCloseByCancel)
        {
            var window = new GameObject("SettingsWindow " + id);
            window.transform.SetParent(transform, false);
            new GameObject("Title").AddComponent<TextMeshPro>().transform.SetParent(window.transform, false);
            var w = window.AddComponent<CM_ScrollWindow>();
            w.m_ID = (int)id;
            m_allSettingsWindows.Add(w);
            var button = new GameObject("MenuButton " + id);
            button.transform.SetParent(transform, false);
            new GameObject("Text").AddComponent<TextMeshPro>().transform.SetParent(button.transform, false);
            button.AddComponent<SpriteRenderer>();
            var item = button.AddComponent<CM_Item>();
            item.m_ID = (int)id;
            foreach (var i in new CM_Item[] { w, item })
            {
                i.SetText(Localization.Text.Get(textId));
                Localization.Text.Shown.Add((i, textId));
            }
        }

        [NoInline(MethodImplOptions.NoInlining)]
        public void CreateKeyMappingSubMenu(eSettingsSubMenuId subMenuId)
            => CreateSubmenu((uint)subMenuId, subMenuId, new(), true, false);
    }
}
