/*
 * Describes rules that swap an enemy's behavior. A rule holds its target, the behavior id, its
 * owner, its priority, a creation sequence and a predicate that tests a mover. The rule also
 * counts its matches. Disposing the handle asks the registry to remove the rule.
 */
using System;
using System.Collections.Generic;
using CradleLoader.AI.Actors;
using m2d;

#pragma warning disable CS1591

namespace CradleLoader.AI;

public sealed class AIReplaceOptions
{
    public int Priority { get; set; }
    /// <summary>
    /// Defaults to true when a caller leaves it unset.
    /// </summary>
    public bool ApplyToExisting { get; set; } = true;
    public IReadOnlyDictionary<string, object>? Parameters { get; set; }
}

public sealed class AIReplaceRule : IDisposable
{
    internal AIReplaceRule(string kind, string target, string behaviorId, string owner,
        int priority, long sequence, Func<M2Mover, bool> matches,
        IReadOnlyDictionary<string, object> parameters)
    {
        Kind = kind;
        Target = target;
        BehaviorId = behaviorId;
        Owner = owner;
        Priority = priority;
        Sequence = sequence;
        Matches = matches;
        Parameters = parameters;
    }
    public string Kind { get; }
    public string Target { get; }
    public string BehaviorId { get; }
    public string Owner { get; }
    public int Priority { get; }
    public int Matched { get; private set; }
    public bool IsDisposed { get; private set; }

    /// <summary>
    /// Set when the rule is created and never changed by the rule itself.
    /// </summary>
    internal long Sequence { get; }
    internal Func<M2Mover, bool> Matches { get; }
    internal IReadOnlyDictionary<string, object> Parameters { get; }

    internal void CountMatch() => Matched++;
    internal void MarkDisposed() => IsDisposed = true;
    /// <summary>
    /// Only removes the rule through the registry. IsDisposed changes only when MarkDisposed is
    /// called.
    /// </summary>
    public void Dispose() => AIReplaceRegistry.Remove(this);
}
