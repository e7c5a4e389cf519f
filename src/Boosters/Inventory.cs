using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Core.Logging.Interpolation;
using DropServer.BoosterImplants;
using GameData;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using ImplantEffect = BoosterImplant.Effect;

namespace Boosters;

// The mod's boosters in the game's own booster inventory: one for every template, every choice of
// its random effects and every one of its random conditions.
static partial class Inventory {
    /// <summary>
    /// Every mod id lies in 0x70000000..0x7FFFFFFF. IsMine goes by the set of ids handed out, not
    /// by this range.
    /// </summary>
    const uint IdBase = 0x70000000;
    const uint IdMask = 0x0FFFFFFF;

    // The mod's boosters, by category: the game's lists get these added to them.
    static readonly List<BoosterImplantInventoryItem>[] Mine = [[], [], []];
    static readonly HashSet<uint> Ids = [];
    // Every mod booster's kind and each of its effects' bounds (low, high), by id.
    static readonly Dictionary<uint, (string kind, (float, float)[] rolls)> Made = [];
    // The values the player's own boosters had before they were raised to their best, by item:
    // the booster's instance id and the values, for putting them back.
    static readonly Dictionary<nint, (uint owner, float[] values)> Rolled = [];
    static bool _built;
    static float _buildAt;

    public static bool IsMine(uint instanceId) => Ids.Contains(instanceId);

    public static IReadOnlyList<BoosterImplantInventoryItem> Of(int category)
        => category is >= 0 and <= 2 ? Mine[category] : Array.Empty<BoosterImplantInventoryItem>();

    // A booster's kind: its template, its effect ids and its condition ids, each sorted.
    public static string Kind(uint templateId, IEnumerable<uint> effects, IEnumerable<uint> conditions)
        => $"{templateId}/{string.Join("+", effects.OrderBy(x => x))}/{string.Join("+", conditions.OrderBy(x => x))}";

    // The same of a booster the game already has: its effects' values play no part.
    public static string Kind(BoosterImplant b)
    {
        if (b == null) return null;
        var effects = new List<uint>();
        var fx = b.Effects;
        // A missing effects or conditions array counts as empty.
        for (int i = 0; fx != null && i < fx.Length; i++) effects.Add(fx[i].Id);
        var conditions = new List<uint>();
        var cond = b.Conditions;
        for (int i = 0; cond != null && i < cond.Length; i++) conditions.Add(cond[i]);
        return Kind(b.TemplateId, effects, conditions);
    }

    public static void Update()
    {
        Ensure(false);
    }

    // Makes the mod's boosters from the game's templates, once; until the templates are loaded it
    // tries again at most once a second.
    static bool Build()
    {
        if (_built) return true;
        if (Time.unscaledTime < _buildAt) return false;
        // The next try is set before the blocks are looked at, so a failed look also waits a
        // second.
        _buildAt = Time.unscaledTime + 1f;
        var all = GameDataBlockBase<BoosterImplantTemplateDataBlock>.GetAllBlocks();
        if (all == null || all.Length == 0) return false; // the game's blocks, later
        var counts = new int[3];
        int templates = 0;
        foreach (var t in all)
        {
            if (t == null || !t.internalEnabled || t.Deprecated) continue;
            int cat = (int)t.ImplantCategory;
            // Only categories 0 to 2 have lists here.
            if (cat is < 0 or > 2) continue;
            templates++;
            var fixedEffects = Effects(t.Effects); // what the template always has
            var groupsList = new List<List<(uint, float, float)>>();
            var lists = t.RandomEffects; // groups of which one effect each is picked
            for (int i = 0; lists != null && i < lists.Count; i++)
            {
                var group = Effects(lists[i]);
                if (group.Count > 0) groupsList.Add(group);
            }
            var conds = Ids32(t.Conditions);
            var condChoice = Ids32(t.RandomConditions);
            // The uses: the longer end of the duration range, rounded, and at least 1: a range of
            // (1.2, 2.6) gives 3.
            int uses = Math.Max(1, Mathf.RoundToInt(Math.Max(t.DurationRange.x, t.DurationRange.y)));
            foreach (var picked in Combinations(groupsList))
            {
                var fx = fixedEffects.Concat(picked).ToList();
                // A template with no effect at all, fixed or picked, makes nothing.
                if (fx.Count == 0) continue;
                // Without random conditions one booster gets the fixed ones. Otherwise there is
                // one booster per random condition, each added to the fixed ones.
                if (condChoice.Count == 0) Add(cat, Make(t.persistentID, uses, fx, conds), counts);
                else foreach (uint c in condChoice)
                    Add(cat, Make(t.persistentID, uses, fx, conds.Append(c).ToList()), counts);
            }
        }
        _built = true;
        Plugin.L.LogInfo($"boosters: {counts.Sum()} boosters made from the game's {templates} booster templates ({counts[0]} muted, {counts[1]} bold, {counts[2]} aggressive)");
        return true;
    }

    static void Add(int cat, BoosterImplantInventoryItem item, int[] counts)
    {
        if (item == null) return;
        Mine[cat].Add(item);
        counts[cat]++;
    }

    static List<(uint, float, float)> Effects(Il2CppSystem.Collections.Generic.List<BoosterImplantEffectInstance> list)
    {
        var r = new List<(uint, float, float)>();
        for (int i = 0; list != null && i < list.Count; i++)
        {
            var e = list[i];
            // Effect id 0 is skipped and the bounds are put in order, low first.
            if (e != null && e.BoosterImplantEffect != 0)
                r.Add((e.BoosterImplantEffect, Math.Min(e.MinValue, e.MaxValue), Math.Max(e.MinValue, e.MaxValue)));
        }
        return r;
    }

    static List<uint> Ids32(Il2CppSystem.Collections.Generic.List<uint> list)
    {
        var r = new List<uint>();
        // Zero ids are dropped.
        for (int i = 0; list != null && i < list.Count; i++) if (list[i] != 0) r.Add(list[i]);
        return r;
    }

    // Every way of picking one effect from each group.
    static IEnumerable<List<(uint, float, float)>> Combinations(List<List<(uint, float, float)>> groups)
    {
        IEnumerable<List<(uint, float, float)>> acc = [[]];
        foreach (var g in groups)
            acc = acc.SelectMany(w => g.Select(e => new List<(uint, float, float)>(w) { e})).ToList();
        return acc;
    }

    static BoosterImplantInventoryItem Make(uint templateId, int uses,
                List<(uint id, float min, float max)> fx, List<uint> conds)
    {
        try
        {
            // The id comes from the booster's kind, so the same kind always has the same id.
            string kind = Kind(templateId, fx.Select(e => e.id), conds);
            uint id = IdFor(kind);
            var v = new DropServer.BoosterImplants.BoosterImplantInventoryItem();
            v.Id = id;
            v.TemplateId = templateId;
            v.UsesRemaining = uses;
            v.Flags = 1u;
            var effects = new Il2CppStructArray<DropServer.BoosterImplants.BoosterImplantEffect>(fx.Count);
            for (int i = 0; i < fx.Count; i++)
                effects[i] = new DropServer.BoosterImplants.BoosterImplantEffect { Id = fx[i].id, Param = fx[i].max };
            v.Effects = effects;
            var c = new Il2CppStructArray<uint>(conds.Count);
            for (int i = 0; i < conds.Count; i++) c[i] = conds[i];
            v.Conditions = c;
            var item = new BoosterImplantInventoryItem(v);
            Ids.Add(id);
            // The bounds are kept in the order of fx, fixed effects first. Stats pairs them with
            // the item's effects by index.
            Made[id] = (kind, fx.Select(e => (e.min, e.max)).ToArray());
            return item;
        }
        catch (Exception e)
        {
            // _errors is shared by every error log, so at most ten errors are logged in all.
            if (_errors++ < 10) Plugin.L.LogError($"boosters: template {templateId} not made: {e.Message}");
            return null;
        }
    }

    // The same kind gets the same id; an id already taken moves on to the next free one.
    static uint IdFor(string kind)
    {
        uint id = IdBase | (Fnv(kind) & IdMask);
        while (Ids.Contains(id)) id = IdBase | ((id + 1u) & IdMask);
        return id;
    }

    static uint Fnv(string s)
    {
        uint h = 2166136261;
        // 32-bit FNV-1a over the string's UTF-16 chars. The multiply wraps, as uint arithmetic is
        // unchecked by default.
        foreach (char ch in s) h = (h ^ ch) * 16777619;
        return h;
    }

    // A fixed value between the bounds for one effect of a mod booster, to the hundredth.
    static float RollOf(string kind, int index, float min, float max)
    {
        // The low 24 bits give u in [0, 1). For min 0.1, max 0.3 and u 0.5 this is 0.2. Rounding
        // to the hundredth can step past a bound, e.g. min 0.105 at u 0 rounds to 0.1, so the
        // clamp brings it back.
        double u = (Fnv(kind + "#" + index) & 0xFFFFFF) / (double)0x1000000;
        return Math.Clamp((float)(Math.Round((min + (max - min) * u) * 100) / 100), min, max);
    }

    // The highest value an effect has at the first place on a template that holds it, its fixed
    // effects first and then its random groups; 0 when the template does not have it.
    public static float Best(BoosterImplantTemplateDataBlock t, uint effect)
    {
        if (t == null) return 0;
        float best = Top(t.Effects, effect);
        var groups = t.RandomEffects;
        // The first place holding the effect wins. A later group with a higher value is not looked
        // at, and an effect whose highest value is 0 counts as absent.
        for (int i = 0; best == 0 && groups != null && i < groups.Count; i++) best = Top(groups[i], effect);
        return best;
    }

    static float Top(Il2CppSystem.Collections.Generic.List<BoosterImplantEffectInstance> list, uint effect)
    {
        for (int i = 0; list != null && i < list.Count; i++)
        {
            var e = list[i];
            if (e == null) continue;
            if (e.BoosterImplantEffect == effect) return Math.Max(e.MinValue, e.MaxValue);
        }
        return 0;
    }

    // The mod's boosters get their rolled values, or their highest with Perfect boosters on. With
    // Perfect boosters on, the player's own boosters are raised to their template's best and their
    // values remembered; with it off, the remembered values are put back.
    static void Stats(Il2CppSystem.Collections.Generic.List<BoosterImplantInventoryItem>[] lists)
    {
        bool perfect = Settings.Perfect.On;
        for (int cat = 0; cat < 3; cat++)
            foreach (var item in Mine[cat])
            {
                var fx = item.Implant?.Effects;
                if (fx == null || !Made.TryGetValue(item.InstanceId, out var g)) continue;
                for (int i = 0; i < fx.Length && i < g.rolls.Length; i++)
                {
                    var (min, max) = g.rolls[i];
                    Set(fx, i, perfect ? max : RollOf(g.kind, i, min, max));
                }
            }
        // the player's own boosters
        int atBest = 0;
        int kept = 0;
        var seen = new HashSet<nint>();
        foreach (var inventory in lists)
            for (int i = 0; inventory != null && i < inventory.Count; i++)
            {
                var item = inventory[i];
                var b = item?.Implant;
                if (b == null || IsMine(b.InstanceId) || b.Effects == null) continue;
                kept++;
                var fx = b.Effects;
                seen.Add(item.Pointer);
                if (perfect)
                {
                    var best = new float[fx.Length];
                    bool anyBetter = false;
                    for (int j = 0; j < fx.Length; j++)
                    {
                        float top = Best(b.Template, fx[j].Id);
                        // An effect the template does not have keeps its value.
                        best[j] = top > 0 ? top : fx[j].Value;
                        anyBetter |= Math.Abs(best[j] - fx[j].Value) > 0.0001f;
                    }
                    // Values are remembered only when something is about to change. On a later
                    // check the booster is already at its best, so nothing is better and the first
                    // remembered values stay in Rolled instead of being overwritten with the
                    // raised ones.
                    if (anyBetter)
                    {
                        var asRolled = new float[fx.Length];
                        for (int j = 0; j < fx.Length; j++) asRolled[j] = fx[j].Value;
                        Rolled[item.Pointer] = (b.InstanceId, asRolled);
                        for (int j = 0; j < fx.Length; j++) Set(fx, j, best[j]);
                    }
                    // Counts every own booster looked at with Perfect boosters on, whether raised
                    // or already at its best.
                    atBest++;
                }
                else if (Rolled.TryGetValue(item.Pointer, out var r))
                {
                    // The pointer may now hold another booster. Then nothing is put back, but the
                    // entry is still dropped.
                    if (r.owner == b.InstanceId)
                        for (int j = 0; j < fx.Length && j < r.values.Length; j++) Set(fx, j, r.values[j]);
                    Rolled.Remove(item.Pointer);
                }
            }
        // Items no longer in any list are forgotten. The keys are copied first because the
        // dictionary cannot change while it is being enumerated.
        foreach (var k in Rolled.Keys.Where(k => !seen.Contains(k)).ToList()) Rolled.Remove(k);
        string said = $"{perfect}/{kept}";
        if (said != _statsSaid)
        {
            // _said caps the info messages at 30 in all. Past it, the last said state is no longer
            // updated.
            if (_said++ < 30)
            {
                _statsSaid = said;
                Plugin.L.LogInfo(perfect
                    ? $"boosters: stats: every booster at its best (Perfect boosters): the mod's {Ids.Count}, {atBest} of your own"
                    : $"boosters: stats: the mod's {Ids.Count} as rolled, your own {kept} with their own stats");
            }
        }
    }

    static string _statsSaid;
    static void Set(Il2CppStructArray<ImplantEffect> fx, int i, float v)
    {
        var e = fx[i];
        if (Math.Abs(e.Value - v) < 1e-5f) return; // a value is only written when it changes
        // The array hands out a copy of the struct, so the changed copy has to be written back
        // into the array.
        e.Value = v; fx[i] = e;
    }

    // Puts the mod's boosters into the game's category lists or takes them out, keeps the stats, puts
    // a remembered mod booster back on and tells the game when something changed.
    public static void Ensure(bool now = false)
    {
        if (Lists.Swapped) return;
        var mgr = PersistentInventoryManager.Current;
        var model = mgr != null ? mgr.m_boosterImplantInventory : null;
        var categories = model?.Categories;
        if (categories == null || categories.Length < 3) return; // not yet
        // With now set, the check for a change is skipped.
        if (!now && !Changed(model)) return; // nothing changed since the last check
        if (!Build()) return; // the game's templates not loaded yet

        var lists = new Il2CppSystem.Collections.Generic.List<BoosterImplantInventoryItem>[3];
        for (int c = 0; c < 3; c++)
            lists[c] = categories[c] != null ? categories[c].Inventory : null;
        // A failure in the stats is logged and the lists are still dealt with.
        try { Stats(lists); }
        catch (Exception e) { if (_errors++ < 10) Plugin.L.LogError($"boosters: the stats: {e}"); }

        bool all = Settings.All.On;
        // With All boosters off during an expedition the removal below is skipped, so the mod's
        // boosters are taken out only after it.
        bool keepMine = !all && GameStateManager.IsInExpedition; // the mod's boosters stay in the lists during an expedition
        bool hasPlayer = SNetwork.SNet.LocalPlayer != null; // the local player exists
        bool activeChanged = false, mineChanged = false, retry = false;
        // _lastAll starts null, so the first check outside an expedition counts as neither turning on
        // nor off. Since _lastAll only moves outside an expedition, a change made during one is acted
        // on after it.
        bool turnedOn = !GameStateManager.IsInExpedition && all && _lastAll == false; // All boosters just turned on
        bool turnedOff = !GameStateManager.IsInExpedition && !all && _lastAll == true;   // or off
        if (!GameStateManager.IsInExpedition) _lastAll = all;
        if (turnedOn || turnedOff) Settings.ForgetEquipped();
        for (int c = 0; c < 3; c++)
        {
            var list = lists[c];
            if (list == null) continue;
            if (turnedOn) // the player's own boosters are taken off
            {
                for (int i = 0; i < list.Count; i++)
                {
                    var o = list[i];
                    if (o != null && o.Prepared && !IsMine(o.InstanceId))
                    {
                        o.Prepared = false;
                        activeChanged = true;
                        if (_said++ < 30) Plugin.L.LogInfo($"boosters: your own {Lists.Label(o.Implant, false)} taken off (All boosters unlocked on)");
                    }
                }
            }
            if (all)
            {
                int added = 0;
                // Contains keeps repeated checks from adding a booster twice.
                foreach (var m in Mine[c]) if (!list.Contains(m)) { list.Add(m); added++; }
                mineChanged |= added > 0;
                uint worn = Settings.Equipped(c);
                // The remembered mod booster is put on only when nothing in the category is worn.
                if (worn != 0 && IsMine(worn) && !AnyPrepared(list) && !hasPlayer)
                    retry = true; // no local player yet: try again on the next check
                else if (worn != 0 && IsMine(worn) && !AnyPrepared(list)) // the remembered one put on again
                {
                    var o = Mine[c].FirstOrDefault(x => x.InstanceId == worn);
                    if (o != null) { o.Prepared = true; activeChanged = true; if (_said++ < 30) Plugin.L.LogInfo($"boosters: {Lists.Label(o.Implant, false)} put on again"); }
                }
            }
            else if (!keepMine)
            {
                // Backwards, so RemoveAt does not skip the item after a removed one.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    var o = list[i];
                    if (o != null && IsMine(o.InstanceId))
                    {
                        // A worn mod booster taken out means the active boosters changed.
                        activeChanged |= o.Prepared;
                        o.Prepared = false;
                        list.RemoveAt(i);
                        mineChanged = true;
                    }
                }
            }
        }
        // The model, each list and its count as left here; -1 for a missing list.
        _model = model.Pointer;
        for (int c = 0; c < 3; c++)
        {
            ListPtrs[c] = lists[c]?.Pointer ?? IntPtr.Zero;
            Counts[c] = lists[c]?.Count ?? -1;
        }
        _version = Settings.Version;
        // A retry keeps the inventory marked for the next check; otherwise the mark is
        // cleared.
        _dirty = retry;
        if (mineChanged && _said++ < 30) Plugin.L.LogInfo(all ? "boosters: the mod's boosters are in the game's inventory" : "boosters: the mod's boosters taken out of the game's inventory (All boosters unlocked off)");
        // The game's listeners are told only when something changed.
        try
        {
            if (activeChanged && mgr.OnActiveBoosterImplantsChanged != null) mgr.OnActiveBoosterImplantsChanged.Invoke();
            if ((activeChanged || mineChanged) && mgr.OnBoosterImplantInventoryChanged != null) mgr.OnBoosterImplantInventoryChanged.Invoke();
        }
        catch (Exception e) { if (_errors++ < 10) Plugin.L.LogError($"boosters: telling the game of the change: {e.Message}"); }
    }

    // Whether the inventory needs dealing with: marked, a new settings version, another model, or a list
    // that is another one or holds another count (looked at no more than four times a second).
    static bool Changed(BoosterImplantInventoryModel model)
    {
        if (_dirty || _version != Settings.Version || model.Pointer != _model) return true;
        if (Time.unscaledTime < _lookAt) return false;
        _lookAt = Time.unscaledTime + 0.25f;
        for (int c = 0; c < 3; c++)
        {
            var list = model.Categories[c]?.Inventory;
            if ((list?.Pointer ?? IntPtr.Zero) != ListPtrs[c] || (list?.Count ?? -1) != Counts[c]) return true;
        }
        return false;
    }

    static bool AnyPrepared(Il2CppSystem.Collections.Generic.List<BoosterImplantInventoryItem> list)
    {
        for (int i = 0; i < list.Count; i++) if (list[i] != null && list[i].Prepared) return true;
        return false;
    }

    static nint _model;           // the inventory model as last dealt with
    static readonly nint[] ListPtrs = new nint[3]; // each category's list as the mod left it
    static readonly int[] Counts = new int[3];
    static int _version = -1;
    static float _lookAt;
    static int _errors, _said;
    static bool _dirty = true;    // deal with the inventory again on the next check
    static bool? _lastAll;        // whether All boosters was on at the last check outside an expedition

    // When a level is cleaned up the mod forgets which of its boosters were worn.
    [HarmonyPatch(typeof(PersistentInventoryManager), nameof(PersistentInventoryManager.OnLevelCleanup))]
    static class AfterLevel
    {
        static void Postfix()
        {
            try
            {
                if (!Settings.AnyEquipped) return; // nothing of the mod's was put on
                Settings.ForgetEquipped();
                if (_said++ < 30) Plugin.L.LogInfo("boosters: the expedition is over: every booster off, as in the game (none put on again by the mod)");
            }
            catch (Exception e) { if (_errors++ < 10) Plugin.L.LogError($"boosters: after the level's cleanup: {e.Message}"); }
        }
    }

    // After the game's committed transactions rebuild the lists, the mod's boosters are put back.
    [HarmonyPatch(typeof(PersistentInventoryManager), "_CommitPendingTransactions_b__36_0")]
    static class Rebuilt
    {
        static void Postfix()
        {
            // Marked and dealt with at once, since the rebuild may have left the lists without the
            // mod's boosters.
            try { _dirty = true; Ensure(true); }
            catch (Exception e) { if (_errors++ < 10) Plugin.L.LogError($"boosters: after the game's rebuild: {e}"); }
        }
    }

    // Remembers which of the mod's boosters is put on in a category (none when the player's own is).
    [HarmonyPatch(typeof(PersistentInventoryManager), nameof(PersistentInventoryManager.PrepareBoosterImplantForInjection))]
    static class Prepared
    {
        static void Postfix(uint instanceId)
        {
            try
            {
                if (!PersistentInventoryManager.TryGetBoosterImplant(instanceId, out var item) || item?.Implant == null) return;
                if (item.Prepared)
                    Settings.SetEquipped((int)item.Implant.Category, IsMine(instanceId) ? instanceId : 0);
            }
            catch (Exception e) { if (_errors++ < 10) Plugin.L.LogError($"boosters: a booster put on: {e.Message}"); }
        }
    }

    [HarmonyPatch(typeof(PersistentInventoryManager), nameof(PersistentInventoryManager.UnPrepareBoosterImplant))]
    static class Unprepared
    {
        static void Postfix(BoosterImplantCategory category)
            => Settings.SetEquipped((int)category, 0);
    }
}
