// Stand-in: working replacement for Crucible's host-free configuration and skill-page data (the maker's framework, not available here).
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>What Crucible knows about a bound setting: its product, its scope, the current
/// edit decision for this machine and, for a cheat, its category.</summary>
public sealed class ConfigEntryMetadata
{
    public string ProductId { get; }
    public ConfigScope Scope { get; }
    public AuthorityDecision Decision { get; }
    public MischiefCategory? Category { get; }
    public ConfigEntryMetadata(string productId, ConfigScope scope, AuthorityDecision decision, MischiefCategory? category = null)
    { ProductId = productId; Scope = scope; Decision = decision; Category = category; }
}

/// <summary>Outcome of a setting amendment.</summary>
public sealed class AmendResult
{
    public bool Applied { get; }
    public string Reason { get; }
    public AmendResult(bool applied, string reason = "") { Applied = applied; Reason = reason; }
}

/// <summary>One configuration schema upgrade, from one version to the next.</summary>
public sealed class SchemaStep
{
    public int From { get; }
    public int To { get; }
    public Action Apply { get; }
    public SchemaStep(int from, int to, Action apply) { From = from; To = to; Apply = apply; }

    /// <summary>Runs the steps from the stored version up to the target; returns the target.
    /// Throws when no step continues the chain or the stored schema is newer.</summary>
    public static int Upgrade(int stored, int target, IEnumerable<SchemaStep> steps)
    {
        if (stored > target) throw new NotSupportedException("Configuration schema " + stored + " is newer than " + target + ".");
        while (stored < target)
        {
            var step = steps.FirstOrDefault(s => s.From == stored && s.To > stored && s.To <= target)
                ?? throw new NotSupportedException("No configuration upgrade from schema " + stored + ".");
            step.Apply();
            stored = step.To;
        }
        return stored;
    }
}

/// <summary>A setting that only matters while another condition holds, with the text
/// that explains it.</summary>
public sealed class ConfigDependency
{
    private readonly Func<bool> met;
    private readonly Func<string> reason;
    public ConfigDependency(Func<bool> met, Func<string> reason) { this.met = met; this.reason = reason; }
    public string Reason => reason();
}

/// <summary>One line of a skill's page: text, whether it heads a group, and its tooltip.</summary>
public sealed class SkillPageLine
{
    public string Text { get; }
    public bool Header { get; }
    public string Title { get; }
    public string Tip { get; }
    public SkillPageLine(string text, bool header, string title, string tip) { Text = text; Header = header; Title = title; Tip = tip; }
}
