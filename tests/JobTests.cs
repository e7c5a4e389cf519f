// One test a job of the plug-in, each through Plugin.Load()'s patches and frame driver.
using System.Linq;
using Example;
using GameData;
using UnityEngine;
using Xunit;

namespace Boosters.Tests;

/// <summary>
/// Each test starts with Game.Fresh, because the plug-in and its state are loaded once for the
/// whole run, and a setting, popup or key left over from the test before would change what the
/// list, the organizer and the counts show.
/// </summary>
public class JobTests
{
    /// <summary>
    /// The example game's inventory manager; the assertions read its Owned list and per-category
    /// inventories directly instead of going through the plug-in.
    /// </summary>
    static PersistentInventoryManager Inv => PersistentInventoryManager.Current;

    [Fact]
    public void AllBoostersAreAddedRememberedAndTakenOut()
    {
        Game.Fresh();
        // The count before All is the baseline: with All on, category 1 must grow by exactly
        // Inventory.Of(1).Count, and with All off again it must fall back to this value.
        int before = World.Count(1);
        // Booster 4 is worn before All is turned on so the test can check that switching All on
        // leaves it no longer prepared.
        PersistentInventoryManager.PrepareBoosterImplantForInjection(4);
        Settings.All.On = true;
        World.Frames();
        Assert.Equal(before + Inventory.Of(1).Count, World.Count(1));
        Assert.False(Inv.Owned.First(i => i.InstanceId == 4).Prepared);

        var mod = Inventory.Of(1)[1];
        // Wearing a mod booster must be recorded by Settings.Equipped for its category, and
        // committing pending transactions afterwards must keep it in the game's category
        // inventory.
        PersistentInventoryManager.PrepareBoosterImplantForInjection(mod.InstanceId);
        Assert.Equal(mod.InstanceId, Settings.Equipped(1));
        Inv._CommitPendingTransactions_b__36_0();
        Assert.Contains(mod, Inv.m_boosterImplantInventory.Categories[1].Inventory.ToArray());

        Settings.All.On = false;
        // Turning All off must both take the mod boosters out and clear the remembered one, which
        // then reads 0.
        World.Frames();
        Assert.Equal(before, World.Count(1));
        Assert.Equal(0u, Settings.Equipped(1));
    }

    [Fact]
    public void PerfectRaisesOwnBoostersAndPutsThemBack()
    {
        Game.Fresh();
        // The rolled value is kept before Perfect so the test can demand the exact same float back
        // once Perfect is off, not merely a lower one.
        var b = Inv.Owned.First(i => i.InstanceId == 1).Implant;
        float rolled = b.Effects[0].Value;
        Settings.Perfect.On = true;
        World.Frames();
        Assert.Equal(1.15f, b.Effects[0].Value);
        Settings.Perfect.On = false;
        World.Frames();
        Assert.Equal(rolled, b.Effects[0].Value);
    }

    [Fact]
    public void InfiniteShowsUnlimitedUses()
    {
        Game.Fresh();
        // GameList reopens the game's list each time and no frame is run after Infinite is set, so
        // the uses text must change when the list is built again.
        Assert.Equal("3 uses", Game.GameList(BoosterImplantCategory.Muted).First(s => s.BoosterImplant.InstanceId == 1).m_usesText.text);
        Settings.Infinite.On = true;
        Assert.Equal("[unlimited uses]", Game.GameList(BoosterImplantCategory.Muted).First(s => s.BoosterImplant.InstanceId == 1).m_usesText.text);
    }

    [Fact]
    public void LobbyListIsOrderedLabelledAndPutBack()
    {
        Game.Fresh();
        Settings.All.On = true;
        World.Frames();
        var real = Inv.m_boosterImplantInventory.Categories[0].Inventory;
        var slots = Game.GameList(BoosterImplantCategory.Muted);
        // The plain labels must already be in case-insensitive ordinal order, and the shown name
        // must be the rich label.
        var labels = slots.Select(s => Lists.Label(s.BoosterImplant, false)).ToArray();
        Assert.Equal(Inventory.Of(0).Count, slots.Length);
        Assert.Equal(labels.OrderBy(l => l, System.StringComparer.OrdinalIgnoreCase), labels);
        Assert.Equal(Lists.Label(slots[0].BoosterImplant, true), slots[0].m_nameText.text);
        Assert.All(slots, s => Assert.True(s.IntroDelay <= 0.6f));
        // Opening the list must leave the game's per-category limit at 10 and the category's
        // inventory as the same object, not a replaced list.
        Assert.Equal(10, DropServer.BoosterImplants.BoosterImplantConstants.InventoryLimitPerCategory[0]);
        Assert.Same(real, Inv.m_boosterImplantInventory.Categories[0].Inventory);
    }

    [Fact]
    public void FavouriteButtonMarksReordersAndIsKept()
    {
        Game.Fresh();
        Settings.All.On = true;
        World.Frames();
        // The fifth slot is chosen so that a favourite mark has to move it to the top.
        // Game.Restart binds the config file again, so IsFavourite still being true shows that the
        // mark was written to the file.
        var slot = Game.GameList(BoosterImplantCategory.Muted)[4];
        uint id = slot.BoosterImplant.InstanceId;
        string kind = Inventory.Kind(slot.BoosterImplant);
        Game.Select(World.MyBar, slot);
        Assert.Equal("Add to Favourites", World.RejectText(World.MyBar));

        World.MyBar.m_popupScrollWindow.InfoBox.m_infoRejectButton.OnBtnPress();
        Assert.Equal(id, World.Slots(World.MyBar)[0].BoosterImplant.InstanceId);
        Assert.StartsWith("<color=orange>", World.Slots(World.MyBar)[0].m_nameText.text);
        Assert.Equal("Remove Favourite", World.RejectText(World.MyBar));
        Game.Restart();
        Assert.True(Settings.IsFavourite(kind));

        // The second press clears the mark, so later tests start without this favourite.
        World.MyBar.m_popupScrollWindow.InfoBox.m_infoRejectButton.OnBtnPress();
        Assert.False(Settings.IsFavourite(kind));
    }

    [Fact]
    public void DropGoesThroughForOwnBoostersOnly()
    {
        Game.Fresh();
        // Booster 60 is the player's own, so the bar's drop button must really remove it from
        // Owned.
        World.Own(60, 100, 1, [(1, 1.1f)], []);
        Inv._CommitPendingTransactions_b__36_0();
        Game.Select(World.MyBar, Game.GameList(BoosterImplantCategory.Muted).First(s => s.BoosterImplant.InstanceId == 60));
        World.DropButton(World.MyBar).OnBtnPress();
        Assert.DoesNotContain(Inv.Owned, i => i.InstanceId == 60);

        Settings.All.On = true;
        World.Frames();
        var mod = Game.GameList(BoosterImplantCategory.Muted)[0];
        string kind = Inventory.Kind(mod.BoosterImplant);
        // Dropping a mod booster must not remove it. It stays one of the plug-in's ids and remains
        // in the game's inventory, and its kind is a favourite afterwards, so the test toggles
        // that back.
        mod.DropBoosterImplant();
        Assert.True(Inventory.IsMine(mod.BoosterImplant.InstanceId));
        Assert.Contains(Inventory.Of(0)[0], Inv.m_boosterImplantInventory.Categories[0].Inventory.ToArray());
        Assert.True(Settings.IsFavourite(kind));
        Settings.ToggleFavourite(kind);
    }

    [Fact]
    public void OrganizerOpensWearsTakesOffAndCloses()
    {
        Game.Fresh();
        Settings.All.On = true;
        World.Frames();
        // With All on, opening Bold brings up the organizer instead of the game's list. It shows
        // one row per Inventory.Of(1) booster and no drop buttons.
        World.MyBar.ShowBoosterImplantSelect(BoosterImplantCategory.Bold, -1);
        World.Frames();
        Assert.True(Organizer.IsOpen);
        Assert.Equal(Inventory.Of(1).Count, World.Buttons("row").Length);
        Assert.Empty(World.Buttons("row drop"));

        // E moves the organizer to the Aggressive category, index 2. Its first row then wears
        // Inventory.Of(2)[0], and a second press takes it off again.
        Game.Key(KeyCode.E);
        World.Buttons("row")[0].OnBtnPress();
        var worn = PersistentInventoryManager.GetActiveBoosterImplant(BoosterImplantCategory.Aggressive);
        Assert.Equal(Inventory.Of(2)[0].InstanceId, worn.InstanceId);
        Assert.Equal(worn.InstanceId, Settings.Equipped(2));
        World.Buttons("row")[0].OnBtnPress();
        Assert.Null(PersistentInventoryManager.GetActiveBoosterImplant(BoosterImplantCategory.Aggressive));

        // Escape closes the organizer together with the bar's scroll window.
        Game.Key(KeyCode.Escape);
        World.Frames();
        Assert.False(Organizer.IsOpen);
        Assert.False(World.MyBar.m_popupScrollWindow.gameObject.activeSelf);
    }

    [Fact]
    public void ModsTabIsMadeOnceAndKeepsItsName()
    {
        Game.Fresh();
        var page = new GameObject("page").AddComponent<CellMenu.CM_PageSettings>();
        // Building the gamepad submenu twice must still yield only one window with ID 98000, and a
        // later UpdateAllTexts must not overwrite its title.
        page.CreateKeyMappingSubMenu(eSettingsSubMenuId.SettingsMenu_GamePadMapping);
        page.CreateKeyMappingSubMenu(eSettingsSubMenuId.SettingsMenu_GamePadMapping);
        var tabs = page.m_allSettingsWindows.ToArray().Where(w => w.m_ID == 98000).ToArray();
        Assert.Single(tabs);
        Localization.Text.UpdateAllTexts();
        Assert.Equal("MELRAVEL'S MODS", tabs[0].GetComponentInChildren<TMPro.TextMeshPro>(true).text);
    }
}
