using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using GameData;

namespace Boosters;

// A booster in words: its name, its effects and conditions as short parts, and their descriptions for the hint.
internal static class Words
{
    public enum Part { Bonus, Drawback, Condition }

    public static string Name(BoosterImplant b) => b == null ? "" : BoosterImplantTemplateDataBlock.GetPublicName(b.TemplateId);

    // Each effect as its change in percent and short name, then each condition's short name, with the
    // effect's or condition's description.
    public static List<(string, Part, string)> Parts(BoosterImplant b)
    {
        var parts = new List<(string, Part, string)>();
        var effects = b?.Effects;
        for (int i = 0; effects != null && i < effects.Length; i++)
        {
            var fx = effects[i];
            string name = BoosterImplantTemplateDataBlock.GetEffectPublicShortName(fx.Id);
            if (string.IsNullOrEmpty(name)) continue;
            parts.Add(($"{(fx.Value - 1f) * 100f:+0;-0}% {name}", fx.Value < 1f ? Part.Drawback : Part.Bonus,
                       BoosterImplantEffectDataBlock.GetBlock(fx.Id)?.Description ?? ""));
        }
        var conds = b?.Conditions;
        for (int i = 0; conds != null && i < conds.Length; i++)
        {
            string name = BoosterImplantTemplateDataBlock.GetConditionPublicShortName(conds[i]);
            if (!string.IsNullOrEmpty(name))
                parts.Add((name, Part.Condition, BoosterImplantConditionDataBlock.GetBlock(conds[i])?.Description ?? ""));
        }
        return parts;
    }

    public static string Of(BoosterImplant b) => string.Join("  ", Parts(b).Select(p => p.Item1));

    public static float Worth(BoosterImplant b) => b == null ? 0f : Lists.Worth(b);

    // Rich text without its tags.
    public static string Plain(string rich) => Regex.Replace(rich ?? "", "<[^>]*>", "");
}
