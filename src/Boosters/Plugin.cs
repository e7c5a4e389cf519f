/*
 * Entry point the loader calls. Load binds the settings to the plug-in's config file and applies
 * every Harmony patch in the assembly. It then registers Driver with the IL2CPP type system and
 * puts it on a hidden object kept across scene loads. From then on, Driver's Update runs the
 * inventory work and then the organizer work every frame. Each runs in its own try, so an
 * exception in one is logged and the other still runs.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace Boosters;

// The loader's entry: applies every patch of the assembly and sets the per-frame driver going.
[BepInPlugin(Guid, "Boosters", "1.0.0")]
public class Plugin : BasePlugin
{
    public const string Guid = "melravel.boosters";

    internal static ManualLogSource L;

    public override void Load()
    {
        L = Log;
        Settings.Bind(Config);
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        // Registration has to come before AddComponent<Driver> on an IL2CPP runtime.
        ClassInjector.RegisterTypeInIl2Cpp<Driver>();
        var go = new GameObject("Boosters driver") { hideFlags = HideFlags.HideAndDontSave };
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.AddComponent<Driver>();
        L.LogInfo("boosters: loaded");
    }

    // Calls the mod's per-frame work.
    public class Driver : MonoBehaviour
    {
        public Driver(IntPtr pointer) : base(pointer) { }

        void Update()
        {
            try { Inventory.Update(); }
            catch (Exception e) { L.LogError($"boosters: a frame: {e}"); }
            try { Organizer.Update(); }
            catch (Exception e) { L.LogError($"organizer: a frame: {e}"); }
        }
    }
}
