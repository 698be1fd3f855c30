/*
 * The small enums of the behavior tree: what a node's tick returns, why a running node is aborted,
 * and how many of a parallel node's children decide its result.
 */
namespace CradleLoader.AI;

/// <summary>The result of one tick of a node.</summary>
internal enum NodeStatus
{
    Success,
    Failure,
    Running
}

/// <summary>Why a node's progress is cleared before it finished.</summary>
internal enum AbortReason
{
    /// <summary>The actor's state changed under the node, or a parent moved on.</summary>
    NativeStateChanged,
    /// <summary>The behavior was detached or disabled.</summary>
    Detached,
    /// <summary>The behavior was replaced by a freshly loaded version.</summary>
    Reloaded
}

/// <summary>How many children of a parallel node must finish with a status to decide it.</summary>
internal enum ParallelThreshold
{
    One,
    All
}
