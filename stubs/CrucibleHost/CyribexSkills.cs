// Stand-in: working replacement for Crucible's skill experience scaling and skill pages (the maker's framework, not available here).
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>Add-ons scale the experience a skill earns and describe the skill on its page.</summary>
public static class CyribexSkills
{
    private static readonly List<(string Product, Skills.SkillType Skill, Func<Player, float, float> Scale)> scales = new();
    private static readonly List<(string Product, Skills.SkillType Skill, Func<Player, float, IReadOnlyList<SkillPageLine>> Page)> pages = new();
    private static Harmony harmony;

    /// <summary>Every experience gain of <paramref name="skill"/> passes through <paramref name="scale"/> (player, factor) → factor.</summary>
    public static IDisposable RegisterExperience(string productId, Skills.SkillType skill, Func<Player, float, float> scale)
    {
        if (harmony == null)
        {
            harmony = new Harmony("com.cyribex.crucible.skills");
            harmony.Patch(AccessTools.Method(typeof(Skills), nameof(Skills.RaiseSkill)), prefix: new HarmonyMethod(typeof(CyribexSkills), nameof(RaiseSkillPrefix)));
        }
        var item = (productId, skill, scale);
        scales.Add(item);
        return new HostRelease(() => scales.Remove(item));
    }

    /// <summary>Lines the skill's page shows, built for a player at a level.</summary>
    public static IDisposable RegisterPage(string productId, Skills.SkillType skill, Func<Player, float, IReadOnlyList<SkillPageLine>> page)
    {
        var item = (productId, skill, page);
        pages.Add(item);
        return new HostRelease(() => pages.Remove(item));
    }

    /// <summary>The text of the skill's page for the player at their current level; null when no add-on describes the skill.</summary>
    public static string PageText(Player player, Skills.SkillType skill)
    {
        var registered = pages.Where(p => p.Skill == skill).ToList();
        if (registered.Count == 0) return null;
        float level = player.GetSkills().GetSkillLevel(skill);
        return string.Join("\n", registered.SelectMany(p => p.Page(player, level)).Select(line =>
            (line.Header ? "<b>" + line.Text + "</b>" : line.Text) + (string.IsNullOrEmpty(line.Tip) ? "" : "  (" + line.Title + ": " + line.Tip + ")")));
    }

    private static readonly AccessTools.FieldRef<Skills, Player> owner = AccessTools.FieldRefAccess<Skills, Player>("m_player");

    private static void RaiseSkillPrefix(Skills __instance, Skills.SkillType __0, ref float __1)
    {
        Player player = owner(__instance) ?? Player.m_localPlayer;
        foreach (var item in scales.ToArray())
            if (item.Skill == __0) __1 = item.Scale(player, __1);
    }
}
