/*
 * Exception for an AI instance that was released. The message includes the text passed in as what.
 */
using System;
using CradleLoader.AI.Actors;

namespace CradleLoader.AI;

/// <summary>detach、despawn、またはマップ変更で解放された AI インスタンス</summary>
public sealed class InvalidAIInstanceException : InvalidOperationException
{
    internal InvalidAIInstanceException(string what)
        : base($"This AI instance is no longer valid: {what}. It was detached, despawned, or released by a map change.") { }
}
