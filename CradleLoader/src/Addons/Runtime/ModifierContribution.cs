/*
 * Holds one contribution to a stat: the source and stat identifiers, how the value is applied, the
 * value and a priority, all fixed by its internal constructor.
 */
namespace CradleLoader.Addons.Runtime;

public sealed class ModifierContribution
{
    internal ModifierContribution(string sourceId, string statId, ModifierOperation operation, double value,
        int priority)
    {
        SourceId = sourceId;
        StatId = statId;
        Operation = operation;
        Value = value;
        Priority = priority;
    }

    public string SourceId { get; }

    public string StatId { get; }

    public ModifierOperation Operation { get; }

    public double Value { get; }

    public int Priority { get; }
}
