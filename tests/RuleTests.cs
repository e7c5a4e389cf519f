// The rules, branches and refusals that the jobs rest on, grouped by part.
using System.Linq;
using CellMenu;
using Example;
using GameData;
using InControl;
using UnityEngine;
using Xunit;

namespace Boosters.Tests;

/// <summary>
/// Rules for the inventory part: the best effect values, the ids handed out, the kinds, and
/// remembering a worn mod booster.
/// </summary>
public class InventoryRules
{
    static PersistentInventoryManager Inv => PersistentInventoryManager.Current;

    [Fact]
    public void BestValuesAndTheirExactRestore()
    {
        Game.Fresh();
        // The template has fixed effect 1 up to 1.2 and a random group with effect 1 up to 1.5 and
        // effect 2 up to 1.4. Best(t, 1) gives 1.2, not 1.5, because the fixed effects are looked
        // at first. Effect 2 is found only in the group, so Best(t, 2) gives 1.4. Effect 3 is on
        // neither, so Best(t, 3) gives 0.
        var t = new BoosterImplantTemplateDataBlock();
        t.Effects.Add(new() { BoosterImplantEffect = 1, MinValue = 1.1f, MaxValue = 1.2f });
        var group = new Il2CppSystem.Collections.Generic.List<BoosterImplantEffectInstance>();
        group.Add(new() { BoosterImplantEffect = 1, MinValue = 1.3f, MaxValue = 1.5f });
        group.Add(new() { BoosterImplantEffect = 2, MinValue = 1.3f, MaxValue = 1.4f });
        t.RandomEffects.Add(group);
        Assert.Equal(1.2f, Inventory.Best(t, 1)); // the fixed effects are looked at first
        Assert.Equal(1.4f, Inventory.Best(t, 2));
        Assert.Equal(0f, Inventory.Best(t, 3));

        // Under Perfect, effect 1 must rise from 1.06 to 1.15, while effect 5, which the template
        // lacks, keeps 1.3. After the rebuild caused by Infinite, turning Perfect off must still
        // give back 1.06.
        var b = World.Own(70, 100, 1, [(1, 1.06f), (5, 1.3f)], []).Implant; // effect 5 is not on template 100
        Inv._CommitPendingTransactions_b__36_0();
        Settings.Perfect.On = true;
        World.Frames();
        Settings.Infinite.On = true; // a rebuild while raised must not take the raised values as rolled
        World.Frames();
        Assert.Equal([1.15f, 1.3f], b.Effects.Select(e => e.Value));
        Settings.Perfect.On = false;
        World.Frames();
        Assert.Equal([1.06f, 1.3f], b.Effects.Select(e => e.Value));
        // Booster 70 is dropped so later tests see the inventory that Fresh expects.
        PersistentInventoryManager.DropBoosterImplant(70);
    }

    [Fact]
    public void ModIdsGoByTheSetHandedOutAndKindsIgnoreOrder()
    {
        Game.Fresh();
        Settings.All.On = true;
        World.Frames();
        // With All on, the ids handed out across categories 0 to 2 must all differ and all count
        // as the plug-in's, while an id outside that set is refused. Kind must not depend on the
        // order of either id list, but must differ when the second list's contents differ.
        var ids = Enumerable.Range(0, 3).SelectMany(Inventory.Of).Select(i => i.InstanceId).ToList();
        Assert.Equal(ids.Count, ids.Distinct().Count());
        Assert.All(ids, id => Assert.True(Inventory.IsMine(id)));
        Assert.False(Inventory.IsMine(0x70000001));
        Assert.Equal(Inventory.Kind(101, [4, 2], [11, 10]), Inventory.Kind(101, [2, 4], [10, 11]));
        Assert.NotEqual(Inventory.Kind(101, [2, 4], [10]), Inventory.Kind(101, [2, 4], [11]));
    }

    [Fact]
    public void WornModBoosterIsRememberedUntilCleanupOrOwnBooster()
    {
        Game.Fresh();
        Settings.All.On = true;
        World.Frames();
        World.Own(74, 300, 1, [(2, 1.3f)], []);
        PersistentInventoryManager.Current._CommitPendingTransactions_b__36_0();
        var mod = Inventory.Of(2)[0];
        PersistentInventoryManager.PrepareBoosterImplantForInjection(mod.InstanceId);
        // Putting on the player's own booster 74 must clear the remembered mod booster for
        // category 2, and wearing the mod booster again records it anew.
        PersistentInventoryManager.PrepareBoosterImplantForInjection(74);
        Assert.Equal(0u, Settings.Equipped(2)); // the player's own booster put on
        PersistentInventoryManager.PrepareBoosterImplantForInjection(mod.InstanceId);
        Assert.Equal(mod.InstanceId, Settings.Equipped(2));
        // Level cleanup must forget every remembered mod booster. Taking a remembered one off
        // through UnPrepareBoosterImplant must also clear it.
        Inv.OnLevelCleanup();
        Assert.False(Settings.AnyEquipped);
        PersistentInventoryManager.PrepareBoosterImplantForInjection(mod.InstanceId);
        PersistentInventoryManager.UnPrepareBoosterImplant(BoosterImplantCategory.Aggressive);
        Assert.Equal(0u, Settings.Equipped(2));
        PersistentInventoryManager.DropBoosterImplant(74);
    }

    [Fact]
    public void RememberedModBoosterIsPutOnAgainAtTheNextStartOnceThePlayerIsThere()
    {
        Game.Fresh();
        Settings.All.On = true;
        World.Frames();
        var mod = Inventory.Of(1)[2];
        PersistentInventoryManager.PrepareBoosterImplantForInjection(mod.InstanceId);
        // Clearing Prepared stands for a new start, and Restart reads the remembered id from the
        // config file again. While there is no local player, committing must not put the booster
        // on; once the player is set, one frame must wear it and record it again.
        mod.Prepared = false; // a new start: the game wears nothing of the mod's
        Game.Restart();
        SNetwork.SNet.LocalPlayer = null;
        Inv._CommitPendingTransactions_b__36_0();
        Assert.False(mod.Prepared);
        SNetwork.SNet.LocalPlayer = World.Me;
        World.Frames();
        Assert.True(mod.Prepared);
        Assert.Equal(mod.InstanceId, Settings.Equipped(1));
    }

    [Fact]
    public void ModBoostersStayDuringAnExpedition()
    {
        Game.Fresh();
        Settings.All.On = true;
        World.Frames();
        int with = World.Count(0);
        // During an expedition, turning All off must leave the mod boosters in place. The finally
        // resets the flag even if the assertion fails, since this state is shared by every later
        // test.
        GameStateManager.IsInExpedition = true;
        try
        {
            Settings.All.On = false;
            World.Frames();
            Assert.Equal(with, World.Count(0));
        }
        finally { GameStateManager.IsInExpedition = false; }
        // Once the expedition is over, the next settings change does the removal that was held
        // back, so the count falls by exactly Inventory.Of(0).Count.
        Settings.Perfect.On = true;
        World.Frames();
        Assert.Equal(with - Inventory.Of(0).Count, World.Count(0));
    }
}

public class ListRules
{
    [Fact]
    public void OrderIsFavouritesThenNameThenWorth()
    {
        Game.Fresh();
        // Boosters 71 and 72 share template and effect, so they share a name and differ only in
        // worth: 72, at 1.12, must come before 71, at 1.06, and booster 3 must come before both by
        // name.
        World.Own(71, 100, 1, [(1, 1.06f)], []);
        World.Own(72, 100, 1, [(1, 1.12f)], []);
        PersistentInventoryManager.Current._CommitPendingTransactions_b__36_0();
        var ids = Game.GameList(BoosterImplantCategory.Muted).Select(s => s.BoosterImplant.InstanceId).ToList();
        Assert.True(ids.IndexOf(3u) < ids.IndexOf(72u) && ids.IndexOf(72u) < ids.IndexOf(71u)); // keen before tidy; more worth first
        string tidy = Inventory.Kind(PersistentInventoryManager.Current.Owned.First(i => i.InstanceId == 71).Implant);
        // Both boosters have one kind, so favouriting 71's kind lifts both to the top, and 72
        // still leads by worth. The finally removes the favourite again.
        Settings.ToggleFavourite(tidy);
        try { Assert.Equal(72u, Game.GameList(BoosterImplantCategory.Muted)[0].BoosterImplant.InstanceId); }
        finally { Settings.ToggleFavourite(tidy); }
        PersistentInventoryManager.DropBoosterImplant(71);
        PersistentInventoryManager.DropBoosterImplant(72);
    }

    [Fact]
    public void LabelsMarkDrawbacksAndLowercaseOnlyTheTagsWhenRich()
    {
        Game.Fresh();
        var brawler = World.Own(75, 300, 1, [(2, 1.3f), (5, 0.75f)], [10]).Implant;
        // Own puts the booster in Owned; removing that last entry keeps the inventory unchanged,
        // while the implant is still used for its label. The plain label is all lower case. The
        // rich label keeps the name's case and wraps only the effects in lowercase tags, and the
        // drawback appears with a leading minus.
        PersistentInventoryManager.Current.Owned.Remove(PersistentInventoryManager.Current.Owned[^1]);
        Assert.Equal("wild brawler - melee dmg -stamina near enemy", Lists.Label(brawler, false));
        Assert.Equal("Wild Brawler - <lowercase>Melee Dmg -Stamina Near Enemy</lowercase>", Lists.Label(brawler, true));
    }

    [Fact]
    public void GameBoosterGetsFavouriteButtonAndDropButtonButNotInTeamViewOrForModBoosters()
    {
        Game.Fresh();
        // A game booster on the local bar gets the favourite button and a visible drop button. The
        // first slot with All on, which is a mod booster, must have no drop button shown.
        Game.Select(World.MyBar, Game.GameList(BoosterImplantCategory.Muted).First(s => s.BoosterImplant.InstanceId == 1));
        Assert.Equal("Add to Favourites", World.RejectText(World.MyBar));
        Assert.True(World.DropButton(World.MyBar).gameObject.activeSelf);

        Settings.All.On = true;
        World.Frames();
        Game.Select(World.MyBar, Game.GameList(BoosterImplantCategory.Muted)[0]);
        Assert.False(World.DropButton(World.MyBar).gameObject.activeSelf);

        World.FriendBar.ShowBoosterImplantTeamView(BoosterImplantCategory.Muted, World.Friend);
        Game.Select(World.FriendBar, World.Slots(World.FriendBar)[0]);
        // In the team view the drop button may not exist at all, so a missing one counts as
        // hidden.
        Assert.False(World.DropButton(World.FriendBar)?.gameObject.activeSelf ?? false);
    }
}

public class OrganizerRules
{
    /// <summary>
    /// The organizer counts as open only after a frame has run, so OpenOwn runs one before
    /// checking.
    /// </summary>
    static void OpenOwn(BoosterImplantCategory category)
    {
        World.MyBar.ShowBoosterImplantSelect(category, -1);
        World.Frames();
        Assert.True(Organizer.IsOpen);
    }

    [Fact]
    public void DropNeedsTwoPressesWithinItsTime()
    {
        Game.Fresh();
        // Booster 73 gives the Aggressive category two rows, each with a drop button. The first
        // press arms it, and after 300 frames it is disarmed again, so the second press only arms
        // it once more and both boosters stay. The third press, within the time, drops one.
        World.Own(73, 300, 1, [(2, 1.3f)], []);
        PersistentInventoryManager.Current._CommitPendingTransactions_b__36_0();
        OpenOwn(BoosterImplantCategory.Aggressive);
        Assert.Equal(World.Buttons("row").Length, World.Buttons("row drop").Length);
        World.Buttons("row drop")[1].OnBtnPress();
        World.Frames(300); // five seconds: disarmed
        World.Buttons("row drop")[1].OnBtnPress();
        Assert.Equal(2, World.Count(2));
        World.Buttons("row drop")[1].OnBtnPress();
        Assert.Equal(1, World.Count(2));
    }

    [Fact]
    public void AnotherPlayerIsServedThroughTheirCallbacksOnly()
    {
        Game.Fresh();
        // Another player's bar keeps the game's list. OpenFor refuses someone given no Wear
        // callback and refuses a second open while one is showing.
        World.FriendBar.ShowBoosterImplantSelect(BoosterImplantCategory.Muted, -1);
        Assert.False(Organizer.IsOpen); // another player's bar keeps the game's list

        uint worn = 0;
        var friend = new Organizer.Someone { Name = "Friend", Wears = _ => worn, Wear = (_, id) => worn = id };
        Assert.False(Organizer.OpenFor(World.FriendBar, 0, new Organizer.Someone { Name = "Friend", Wears = _ => 0 }));
        Assert.True(Organizer.OpenFor(World.FriendBar, 0, friend));
        Assert.False(Organizer.OpenFor(World.FriendBar, 0, friend));
        World.Frames();
        Assert.Empty(World.Buttons("row drop"));
        // For another player there are no drop rows. Pressing a row goes only through their Wear
        // callback, and the local player's Muted slot stays empty.
        World.Buttons("row")[0].OnBtnPress();
        Assert.NotEqual(0u, worn);
        Assert.Null(PersistentInventoryManager.GetActiveBoosterImplant(BoosterImplantCategory.Muted));
    }

    [Fact]
    public void KeysPadAndHoverDriveThePage()
    {
        Game.Fresh();
        OpenOwn(BoosterImplantCategory.Muted);
        // Key 3 switches to category 2. Hovering the star makes F favourite that row's kind, and
        // each Tab switches between the favourites view, with one row, and the full list.
        Game.Key(KeyCode.Alpha3);
        Assert.Equal(World.Count(2), World.Buttons("row").Length);

        var star = World.Buttons("row star")[0];
        star.m_isHovering = true;
        World.Frames();
        Game.Key(KeyCode.F);
        string kind = Inventory.Kind(PersistentInventoryManager.Current.m_boosterImplantInventory.Categories[2].Inventory[0].Implant);
        Assert.True(Settings.IsFavourite(kind));
        Game.Key(KeyCode.Tab);
        Assert.Single(World.Buttons("row")); // the favourites view
        Game.Key(KeyCode.Tab);
        Assert.Equal(World.Count(2), World.Buttons("row").Length);
        Settings.ToggleFavourite(kind);

        var pad = new InputDevice { Name = "Pad" };
        InputManager.Devices.Add(pad);
        // From category 2 the right bumper goes round to category 0. WasPressed is cleared after
        // one frame so the press is not read again.
        pad.RightBumper.WasPressed = true;
        World.Frames();
        pad.RightBumper.WasPressed = false;
        Assert.Equal(World.Count(0), World.Buttons("row").Length);
        // While OthersPad claims the pad, its Action2 must not close the organizer. Once the pad
        // is free again, the still-set press closes it.
        Page.OthersPad = d => d == pad; // a pad another player holds is not read
        try
        {
            pad.Action2.WasPressed = true;
            World.Frames(2);
            Assert.True(Organizer.IsOpen);
        }
        finally { Page.OthersPad = null; }
        World.Frames(2);
        Assert.False(Organizer.IsOpen);
    }
}

public class ModsTabRules
{
    /// <summary>
    /// Only the gamepad submenu makes the tab; building the keyboard key-mapping submenu must not
    /// add a window with ID 98000.
    /// </summary>
    [Fact]
    public void OnlyTheGamepadSubmenuMakesTheTab()
    {
        Game.Fresh();
        var page = new GameObject("page").AddComponent<CM_PageSettings>();
        page.CreateKeyMappingSubMenu(eSettingsSubMenuId.SettingsMenu_KeyMapping);
        Assert.DoesNotContain(page.m_allSettingsWindows.ToArray(), w => w.m_ID == 98000);
    }
}
