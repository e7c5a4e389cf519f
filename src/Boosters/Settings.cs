/*
 * Holds the three on/off switches, the mod booster worn in each of the three categories and the
 * set of favourite kinds. Each is mirrored into an entry of the loader's config that Bind creates.
 * Before Bind, everything works in memory only, since each write skips a null entry. Bind reads
 * the saved values back and bumps Version, as any switch change does, so per-frame code can
 * notice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;

namespace Boosters;

// The mod's settings, kept in the loader's config file (section Boosters) and read back at the next start.
internal static class Settings
{
    const string Section = "Boosters";

    public sealed class Switch
    {
        ConfigEntry<bool> _entry;
        bool _on;
        internal void Bind(ConfigFile file, string key, string description)
        {
            // The current _on is the default, so a value set before Bind is used when the key is
            // absent from the file.
            _entry = file.Bind(Section, key, _on, description);
            _on = _entry.Value;
        }
        // A change counts as a new settings version, so the inventory is dealt with again.
        public bool On
        {
            get => _on;
            set
            {
                if (_on == value) return;
                _on = value;
                if (_entry != null) _entry.Value = value;
                Version++;
            }
        }
    }

    public static readonly Switch All = new(), Perfect = new(), Infinite = new();

    // Goes up with every change of a switch.
    public static int Version { get; private set; }

    static ConfigEntry<string> _equipped, _favourites;
    static readonly uint[] Worn = new uint[3];
    static readonly HashSet<string> Favourites = [];

    public static void Bind(ConfigFile file)
    {
        All.Bind(file, "All", "All boosters unlocked: every booster of the game is in the inventory");
        Perfect.Bind(file, "Perfect", "Perfect boosters: every booster at its best values");
        Infinite.Bind(file, "Infinite", "Infinite uses: boosters never run out");
        _equipped = file.Bind(Section, "Equipped", "0,0,0", "The mod's booster worn in each category (0 for none)");
        _favourites = file.Bind(Section, "Favourites", "", "The favourite booster kinds");
        var worn = _equipped.Value.Split(',');
        // Missing or unparsable parts become 0. For example, "12" gives 12, 0, 0, and "x,5,7"
        // gives 0, 5, 7.
        for (int c = 0; c < 3; c++) Worn[c] = c < worn.Length && uint.TryParse(worn[c], out var id) ? id : 0;
        Favourites.Clear();
        // Empty parts are dropped, so an empty entry gives no favourites.
        Favourites.UnionWith(_favourites.Value.Split(',', StringSplitOptions.RemoveEmptyEntries));
        Version++;
    }

    public static uint Equipped(int category) => category is >= 0 and <= 2 ? Worn[category] : 0;

    public static bool AnyEquipped => Worn.Any(id => id != 0);

    public static void SetEquipped(int category, uint id)
    {
        // Categories outside 0 to 2 are ignored, and an unchanged id skips the save.
        if (category is < 0 or > 2 || Worn[category] == id) return;
        Worn[category] = id;
        SaveEquipped();
    }

    public static void ForgetEquipped()
    {
        Array.Clear(Worn);
        SaveEquipped();
    }

    static void SaveEquipped()
    {
        if (_equipped != null) _equipped.Value = string.Join(",", Worn);
    }

    public static bool IsFavourite(string kind) => kind != null && Favourites.Contains(kind);

    // Marks or unmarks a kind; returns whether it is a favourite now.
    public static bool ToggleFavourite(string kind)
    {
        if (kind == null) return false;
        // Add is true for a new kind, which is then marked. Otherwise Remove runs and returns
        // true, so the result is false.
        bool now = Favourites.Add(kind) || !Favourites.Remove(kind);
        // Saved in ordinal order, so the text does not depend on the set's order.
        if (_favourites != null) _favourites.Value = string.Join(",", Favourites.OrderBy(k => k, StringComparer.Ordinal));
        return now;
    }
}
