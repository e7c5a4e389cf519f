// The loader's part: loads the plug-in, drives frames, calls the game methods its patches sit on
// and prints what each job did. Every figure printed is read from the plug-in or the game's state.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using Boosters;
using CellMenu;
using Example;
using GameData;
using InControl;
using UnityEngine;

// True only for the second run, which this program starts at its end with the arguments "again"
// and the config folder. In that case args[1] is the folder the first run wrote to.
var again = args.Length > 1 && args[0] == "again";
// This must be set before `new Plugin()`, because the BasePlugin constructor builds the config
// file path from Paths.ConfigPath. A fresh temp folder makes the first run start from the
// defaults. The second run reuses that folder, so Settings.Bind reads back what the first run
// saved.
Paths.ConfigPath = again ? args[1] : Directory.CreateTempSubdirectory("boosters-example").FullName;
// The data blocks, the account's boosters and the lobby bars have to exist before the plug-in
// loads and its driver runs.
World.Make();
new Plugin().Load();
// Runs two frames so the driver's per-frame work has run before the first figures are read.
World.Frames(2);
var inventory = PersistentInventoryManager.Current;
// Indices 0, 1 and 2 follow the enum order Muted, Bold, Aggressive. With the account from
// World.Make and no mod boosters, this reads "3 muted, 1 bold, 1 aggressive": ids 1 to 3 are
// muted, id 4 is bold and id 5 is aggressive.
string Counts() => $"{World.Count(0)} muted, {World.Count(1)} bold, {World.Count(2)} aggressive";
void Section(string title) => Console.WriteLine($"\n=== {title} ===");

// The second run only checks what was read back. It returns before the numbered sections, so it
// never starts a third process.
if (again)
{
    Section("Second start: the settings read back");
    // Equipped(1) is printed in hex. Its value is the id saved at the end of the first run, where
    // modBold is worn again just before the second run starts.
    Console.WriteLine($"All {Settings.All.On}, Perfect {Settings.Perfect.On}, Infinite {Settings.Infinite.On}, bold worn {Settings.Equipped(1):X8}");
    var worn = PersistentInventoryManager.GetActiveBoosterImplant(BoosterImplantCategory.Bold);
    Console.WriteLine($"Bold booster worn again: {Lists.Label(worn, false)} (id {worn?.InstanceId:X8})");
    // ShowPopup does nothing while another popup is up. With this popup showing, the lobby list
    // that follows is the game's own list, which the next line reads.
    GlobalPopupMessageManager.ShowPopup(new PopupMessage { Header = "Notice" });
    World.MyBar.ShowBoosterImplantSelect(BoosterImplantCategory.Muted, -1);
    Console.WriteLine($"Muted list still starts with the favourite: {World.Listed(World.MyBar)[0]}");
    return;
}

Section("1. All boosters");
Console.WriteLine($"Off: {Counts()}");
PersistentInventoryManager.PrepareBoosterImplantForInjection(4); // the player's own bold booster is worn
Settings.All.On = true;
World.Frames();
// Owned[3] is booster id 4, the fourth one World.Make adds.
Console.WriteLine($"On: {Counts()}; own bold booster still worn: {inventory.Owned[3].Prepared}");
var modBold = Inventory.Of(1)[0];
Console.WriteLine($"Id {modBold.InstanceId:X8} mine: {Inventory.IsMine(modBold.InstanceId)}; the game's id 4 mine: {Inventory.IsMine(4)}");
// The booster is worn through the game's own call. The next line shows whether Settings recorded
// it for category 1.
PersistentInventoryManager.PrepareBoosterImplantForInjection(modBold.InstanceId);
Console.WriteLine($"Worn {Lists.Label(modBold.Implant, false)}, remembered as {Settings.Equipped(1):X8}");
// Calls the game's rebuild directly. That method refills every category list from Owned alone, so
// the counts after it show whether the mod's boosters come back.
inventory._CommitPendingTransactions_b__36_0();
Console.WriteLine($"After the game's rebuild: {Counts()}");
// Setting All bumps Settings.Version. The frame that follows lets the driver act on the change.
Settings.All.On = false; World.Frames();
Console.WriteLine($"Off again: {Counts()}; remembered {Settings.Equipped(1)}");

Section("2. Perfect boosters");
// Owned[0] is booster id 1 from template 100. It has a single effect, id 1, with value 1.07, and
// the template's range for that effect is 1.05 to 1.15.
var own = inventory.Owned[0].Implant;
Console.WriteLine($"{Lists.Label(own, false)}: {own.Effects[0].Value:0.00}");
Settings.Perfect.On = true; World.Frames();
// Inventory.Best is read for effect 1 of the same template, for comparison with the value now
// shown.
Console.WriteLine($"Perfect on: {own.Effects[0].Value:0.00} (the template's best {Inventory.Best(own.Template, 1):0.00})");
Settings.Perfect.On = false; World.Frames();
Console.WriteLine($"Perfect off: {own.Effects[0].Value:0.00}");

Section("3. Infinite uses");
// With another popup showing, the game's own list opens in place of the organizer page.
GlobalPopupMessageManager.ShowPopup(new PopupMessage { Header = "Notice" });
World.MyBar.ShowBoosterImplantSelect(BoosterImplantCategory.Muted, -1);
// Slot(bar, 1) is the slot of booster id 1. With 3 uses, LoadData writes its text as "3 uses".
Console.WriteLine($"Off: own booster with {own.Uses} uses shown as '{World.Slot(World.MyBar, 1).m_usesText.text}'");
Settings.Infinite.On = true;
// Opening the list again reloads every slot, so the text is read with Infinite on.
World.MyBar.ShowBoosterImplantSelect(BoosterImplantCategory.Muted, -1);
Console.WriteLine($"On: shown as '{World.Slot(World.MyBar, 1).m_usesText.text}'");
Settings.Infinite.On = false;

Section("4. Lobby list");
Settings.All.On = true; World.Frames();
World.MyBar.ShowBoosterImplantSelect(BoosterImplantCategory.Muted, -1);
foreach (var name in World.Listed(World.MyBar)) Console.WriteLine("  " + name);
var slots = World.Slots(World.MyBar);
// UpdateBoosterSelectionPoup stops at InventoryLimitPerCategory, which is 10 per category. A count
// above 10 means the limit was higher while the list was built. PlayIntro stores 0.1 × (position +
// 1), so 12 slots would give a longest delay of 1.2.
Console.WriteLine($"{slots.Length} shown; the game's limit back at {DropServer.BoosterImplants.BoosterImplantConstants.InventoryLimitPerCategory[0]}; longest intro delay {slots.Max(s => s.IntroDelay):0.0}");

Section("5. Favourites");
// This is the details box's second button, whose text RejectText reads.
var reject = World.MyBar.m_popupScrollWindow.InfoBox.m_infoRejectButton;
World.MyBar.selectedBoosterImplantItem = slots[4];
// For a bar that is not in team view, RefreshBoosterImplantInfo labels the second button "Drop
// booster" when a booster is selected.
World.MyBar.RefreshBoosterImplantInfo();
Console.WriteLine($"Selected the fifth, {World.Listed(World.MyBar)[4]}: button '{World.RejectText(World.MyBar)}'");
// A press first runs the m_onBtnPress listeners, then OnBtnPressCallback, which
// ShowBoosterImplantSelect set to drop the selected booster and hide the popup.
reject.OnBtnPress();
Console.WriteLine($"Pressed: button now '{World.RejectText(World.MyBar)}', first listed {World.Listed(World.MyBar)[0]}");

Section("6. Drop booster");
var modMuted = World.Slot(World.MyBar, Inventory.Of(0)[0].InstanceId);
// Calls the slot's drop directly on one of the mod's muted boosters.
modMuted.DropBoosterImplant();
Console.WriteLine($"A mod booster's drop refused: {World.Count(0)} muted still listed; it is marked a favourite instead: {Settings.IsFavourite(Inventory.Kind(Inventory.Of(0)[0].Implant))}");
Settings.ToggleFavourite(Inventory.Kind(Inventory.Of(0)[0].Implant));
Settings.All.On = false; World.Frames();
World.MyBar.ShowBoosterImplantSelect(BoosterImplantCategory.Muted, -1);
// Slot(bar, 2) is the account's own booster id 2, from template 101.
World.MyBar.selectedBoosterImplantItem = World.Slot(World.MyBar, 2);
World.MyBar.RefreshBoosterImplantInfo();
// DropButton gives null when no "Boosters drop button" exists, and this press would then throw.
World.DropButton(World.MyBar).OnBtnPress();
// PersistentInventoryManager.DropBoosterImplant removes the item from Owned and from its category
// list. If the drop went through, the muted count falls from 3 to 2.
Console.WriteLine($"Own booster 2 dropped through the game's drop: still owned {inventory.Owned.Any(i => i.InstanceId == 2)}, muted now {World.Count(0)}");
// Hides the popup shown in section 3. While it stays up, the lobby list opens in place of the
// organizer page needed in section 7.
GlobalPopupMessageManager.HidePopup();

Section("7. Organizer page");
Settings.All.On = true; World.Frames();
World.MyBar.ShowBoosterImplantSelect(BoosterImplantCategory.Bold, -1);
// A further frame, after the bold list is asked for, lets the organizer build its page.
World.Frames();
Console.WriteLine($"Open: {Organizer.IsOpen}; tabs [{string.Join(", ", Organizer.Buttons().Select(b => b.gameObject.name).Where(n => n.Contains(" tab ")).Select(n => n.Replace("Boosters organizer tab ", "").Replace(" button", "")))}], rows {World.Buttons("row").Length}, DROP buttons {World.Buttons("row drop").Length} (none for mod boosters)");
// E counts as pressed for the frame that follows. The next line counts the rows after it.
Input.Down.Add(KeyCode.E); World.Frames();
Console.WriteLine($"E: {World.Buttons("row").Length} aggressive rows");
// The same first row is pressed twice: the first press wears its booster, and the second is
// checked to take it off again.
World.Buttons("row")[0].OnBtnPress();
Console.WriteLine($"Worn in aggressive: {Lists.Label(PersistentInventoryManager.GetActiveBoosterImplant(BoosterImplantCategory.Aggressive), false)}");
World.Buttons("row")[0].OnBtnPress();
Console.WriteLine($"Taken off: {PersistentInventoryManager.GetActiveBoosterImplant(BoosterImplantCategory.Aggressive) == null}");
var pad = new InputDevice { Name = "Pad" };
InputManager.Devices.Add(pad);
// B is held for one frame and then released for one frame.
pad.Action2.WasPressed = true; World.Frames(); pad.Action2.WasPressed = false; World.Frames();
Console.WriteLine($"Controller B: open {Organizer.IsOpen}");
World.Frames();
// friendWorn is captured by the Wears and Wear lambdas below. It stands for the id the friend
// wears in category 1 and starts as 0, meaning none.
var friendWorn = 0u;
Organizer.OpenFor(World.FriendBar, 1, new Organizer.Someone { Name = World.Friend.NickName, Wears = _ => friendWorn, Wear = (_, id) => friendWorn = id });
World.Frames();
Console.WriteLine($"For {World.Friend.NickName}: open {Organizer.ForSomeone}, DROP buttons {World.Buttons("row drop").Length}");
// Escape is followed by two frames before the page's state is read.
Input.Down.Add(KeyCode.Escape); World.Frames(2);
Console.WriteLine($"Escape: open {Organizer.IsOpen}");

Section("8. Mods settings tab");
Console.WriteLine($"Before: {World.SettingsPage.m_allSettingsWindows.Count} windows");
// Each call makes a window and a menu button whose text is looked up by the submenu's own number.
// Only text id 68 is filled in World.Make, so any other id shows as "#" and the number.
World.SettingsPage.CreateKeyMappingSubMenu(eSettingsSubMenuId.SettingsMenu_KeyMapping);
World.SettingsPage.CreateKeyMappingSubMenu(eSettingsSubMenuId.SettingsMenu_GamePadMapping);
var tab = World.SettingsPage.m_allSettingsWindows[World.SettingsPage.m_allSettingsWindows.Count - 1];
Console.WriteLine($"After: {World.SettingsPage.m_allSettingsWindows.Count} windows, the last '{tab.GetComponentInChildren<TMPro.TextMeshPro>(true).text}' (id {tab.m_ID})");
// UpdateAllTexts resets every item recorded at creation to Text.Get of its id.
Localization.Text.UpdateAllTexts();
Console.WriteLine($"After a text update: '{tab.GetComponentInChildren<TMPro.TextMeshPro>(true).text}'");
World.SettingsPage.CreateKeyMappingSubMenu(eSettingsSubMenuId.SettingsMenu_GamePadMapping);
// Counts the windows with id 98000 after one more call. The figure shows how many such windows the
// three calls made in all.
Console.WriteLine($"After a second call: {World.SettingsPage.m_allSettingsWindows.Count(w => w.m_ID == 98000)} mods tab");

PersistentInventoryManager.PrepareBoosterImplantForInjection(modBold.InstanceId);
var self = Environment.ProcessPath!;
// Under the dotnet host the process path is dotnet itself, so the example's assembly path must
// come first. An apphost takes the arguments directly.
var start = Path.GetFileNameWithoutExtension(self) == "dotnet"
    ? new ProcessStartInfo(self, [typeof(World).Assembly.Location, "again", Paths.ConfigPath])
    : new ProcessStartInfo(self, ["again", Paths.ConfigPath]);
// Waits for the second run so its output follows this run's output.
Process.Start(start)!.WaitForExit();
