// The loader and the game for the tests: one load of the plug-in per run (its patches and state are
// process-wide), the example's game state, and a way back to a plain lobby before each test.
using System.IO;
using BepInEx;
using Boosters;
using CellMenu;
using Example;
using InControl;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Boosters.Tests;

static class Game
{
    static bool _loaded;

    /// The plug-in loaded into the example's game, with every setting off and nothing open.
    public static void Fresh()
    {
        if (!_loaded)
        {
            _loaded = true;
            Paths.ConfigPath = Directory.CreateTempSubdirectory("boosters-tests").FullName;
            World.Make();
            new Plugin().Load();
        }
        Input.Down.Clear();
        while (InputManager.Devices.Count > 0) InputManager.Devices.RemoveAt(0);
        while (GuiManager.GlobalPopupMessageLayer.Popup != null) GlobalPopupMessageManager.HidePopup();
        World.Frames(2);
        Settings.All.On = Settings.Perfect.On = Settings.Infinite.On = false;
        World.Frames(2);
    }

    /// A second start's reading of the settings: the same config file bound anew.
    public static void Restart() => Settings.Bind(new ConfigFile(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"), false));

    /// The game's booster list on the local player's bar, as it opens while another popup shows.
    public static CM_BoosterImplantSlotItem[] GameList(GameData.BoosterImplantCategory category)
    {
        if (GuiManager.GlobalPopupMessageLayer.Popup == null) GlobalPopupMessageManager.ShowPopup(new PopupMessage { Header = "Notice" });
        World.MyBar.ShowBoosterImplantSelect(category, -1);
        return World.Slots(World.MyBar);
    }

    public static void Select(CM_PlayerLobbyBar bar, CM_BoosterImplantSlotItem slot)
    {
        bar.selectedBoosterImplantItem = slot;
        bar.RefreshBoosterImplantInfo();
    }

    public static void Key(KeyCode key)
    {
        Input.Down.Add(key);
        World.Frames();
    }
}
