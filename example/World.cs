// The game's part for the example and the tests: stand-in game state (booster data blocks, the
// account's boosters, a lobby with player bars, the settings page) and the frame loop.
using System.Linq;
using CellMenu;
using DropServer.BoosterImplants;
using GameData;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SNetwork;
using UnityEngine;
using List = Il2CppSystem.Collections.Generic.List<GameData.BoosterImplantEffectInstance>;

namespace Example;

public static class World
{
    /// <summary>
    /// Filled by Make and read by the example and its checks.
    /// </summary>
    public static SNet_Player Me, Friend;
    public static CM_PlayerLobbyBar MyBar, FriendBar;
    public static CM_PageSettings SettingsPage;

    static BoosterImplantEffectInstance Fx(uint id, float min, float max)
        => new() { BoosterImplantEffect = id, MinValue = min, MaxValue = max };

    /// <summary>
    /// Builds one template and adds it to Blocks, where GetBlock finds it by persistentID. Effects
    /// holds the fixed effects, each group becomes one inner list of RandomEffects, and conditions
    /// go to RandomConditions.
    /// </summary>
    static void Template(uint id, string name, BoosterImplantCategory cat, BoosterImplantEffectInstance[] fixedFx, BoosterImplantEffectInstance[][] groups, uint[] conditions)
    {
        var t = new BoosterImplantTemplateDataBlock { persistentID = id, PublicName = name, ImplantCategory = cat, DurationRange = new Vector2(1, 2) };
        foreach (var f in fixedFx) t.Effects.Add(f);
        foreach (var g in groups) { var l = new List(); foreach (var f in g) l.Add(f); t.RandomEffects.Add(l); }
        foreach (var c in conditions) t.RandomConditions.Add(c);
        BoosterImplantTemplateDataBlock.Blocks.Add(t);
    }

    /// One of the account's boosters, as the server hands it.
    public static BoosterImplantInventoryItem Own(uint id, uint template, int uses, (uint id, float value)[] effects, uint[] conditions)
    {
        // Turns the (id, value) pairs into the server's struct array, with the value stored as
        // Param.
        var fx = new Il2CppStructArray<BoosterImplantEffect>(effects.Length);
        for (int i = 0; i < effects.Length; i++) fx[i] = new BoosterImplantEffect { Id = effects[i].id, Param = effects[i].value };
        // The client item's constructor copies Param into Effect.Value and takes the category from
        // the template. The template must therefore already be in Blocks, or the category falls
        // back to Muted.
        var item = new BoosterImplantInventoryItem(new DropServer.BoosterImplants.BoosterImplantInventoryItem
        { Id = id, TemplateId = template, UsesRemaining = uses, Effects = fx, Conditions = new Il2CppStructArray<uint>(conditions) });
        // Only Owned is filled here. The category lists are filled when the rebuild runs.
        PersistentInventoryManager.Current.Owned.Add(item);
        return item;
    }

    public static void Make()
    {
        // Effect ids 1 to 6 and condition ids 10 and 11 are the ids the templates and boosters
        // below refer to.
        foreach (var (id, name) in new[] { (1u, "Regen"), (2u, "Melee Dmg"), (3u, "Revive Spd"), (4u, "Infection Res"), (5u, "Stamina"), (6u, "Tool Refill") })
            BoosterImplantEffectDataBlock.Blocks.Add(new() { persistentID = id, PublicShortName = name, Description = name + " changed" });
        foreach (var (id, name) in new[] { (10u, "Near Enemy"), (11u, "Low Health") })
            BoosterImplantConditionDataBlock.Blocks.Add(new() { persistentID = id, PublicShortName = name, Description = "While " + name.ToLowerInvariant() });
        Template(100, "Tidy Mender", BoosterImplantCategory.Muted, [Fx(1, 1.05f, 1.15f)], [], []);
        Template(101, "Keen Striker", BoosterImplantCategory.Muted, [Fx(2, 1.05f, 1.2f)], [[Fx(3, 1.1f, 1.2f), Fx(4, 1.1f, 1.3f), Fx(5, 1.05f, 1.1f)], [Fx(1, 1.05f, 1.1f), Fx(6, 1.1f, 1.2f)]], [10, 11]);
        Template(200, "Bold Medic", BoosterImplantCategory.Bold, [Fx(1, 1.1f, 1.3f)], [[Fx(3, 1.1f, 1.4f), Fx(5, 1.1f, 1.3f)]], [10, 11]);
        Template(300, "Wild Brawler", BoosterImplantCategory.Aggressive, [Fx(2, 1.2f, 1.5f), Fx(5, 0.7f, 0.8f)], [], [10]);

        // This has to come before the Own calls, since Own adds to Current.Owned.
        PersistentInventoryManager.Current = new PersistentInventoryManager();
        // Ids 1 to 3 are muted (templates 100 and 101), id 4 is bold (template 200) and id 5 is
        // aggressive (template 300).
        Own(1, 100, 3, [(1, 1.07f)], []);
        Own(2, 101, 2, [(2, 1.1f), (4, 1.2f), (1, 1.06f)], [10]);
        Own(3, 101, 1, [(2, 1.06f), (3, 1.15f), (6, 1.12f)], [11]);
        Own(4, 200, 2, [(1, 1.2f), (5, 1.2f)], [11]);
        Own(5, 300, 1, [(2, 1.3f), (5, 0.75f)], [10]);
        // Sorts Owned into the three category lists, giving 3, 1 and 1.
        PersistentInventoryManager.Current._CommitPendingTransactions_b__36_0();

        Me = new SNet_Player { NickName = "You" };
        Friend = new SNet_Player { NickName = "Friend" };
        // IsLocal compares Pointer with LocalPlayer's, so Me is local and Friend is not.
        SNet.LocalPlayer = Me;
        MyBar = CM_PlayerLobbyBar.Make(Me);
        FriendBar = CM_PlayerLobbyBar.Make(Friend);
        Camera.main = new GameObject("Camera").AddComponent<Camera>();
        // Only this id gets a text. Text.Get gives "#" and the number for any id without one.
        Localization.Text.Texts[68] = "NEW TAB";
        SettingsPage = new GameObject("CM_PageSettings").AddComponent<CM_PageSettings>();
    }

    /// <summary>
    /// Runs n frames of the player loop. The plug-in's Driver.Update is called once per frame.
    /// </summary>
    public static void Frames(int n = 1) => PlayerLoop.Run(n);

    /// The names in the lobby bar's booster popup, top to bottom.
    /// The slots of the lobby bar's booster popup, top to bottom.
    public static CM_BoosterImplantSlotItem[] Slots(CM_PlayerLobbyBar bar)
        => bar.m_popupScrollWindow.GetComponentsInChildren<CM_BoosterImplantSlotItem>(true).Where(s => s != null).ToArray();

    public static string[] Listed(CM_PlayerLobbyBar bar) => Slots(bar).Select(s => s.m_nameText.text).ToArray();

    /// <summary>
    /// First throws InvalidOperationException when no slot holds a booster with that instance id.
    /// </summary>
    public static CM_BoosterImplantSlotItem Slot(CM_PlayerLobbyBar bar, uint id)
        => Slots(bar).First(s => s.BoosterImplant?.InstanceId == id);

    /// The text of the details box's second button.
    public static string RejectText(CM_PlayerLobbyBar bar)
        => bar.m_popupScrollWindow.InfoBox.m_infoRejectButton.GetComponentInChildren<TMPro.TextMeshPro>(true).text;

    /// The details box's own drop button, if the plug-in made one.
    public static CM_Item DropButton(CM_PlayerLobbyBar bar)
        => bar.m_popupScrollWindow.GetComponentsInChildren<CM_Item>(true).FirstOrDefault(i => i.gameObject.name == "Boosters drop button");

    /// The organizer's buttons of one kind ("row", "row drop", "tab …").
    public static CM_Item[] Buttons(string name)
        => Boosters.Organizer.Buttons().Cast<CM_Item>().Where(b => b.gameObject.name == "Boosters organizer " + name + " button").ToArray();

    /// <summary>
    /// The category index follows the enum order: 0 Muted, 1 Bold, 2 Aggressive.
    /// </summary>
    public static int Count(int category) => PersistentInventoryManager.Current.m_boosterImplantInventory.Categories[category].Inventory.Count;
}
