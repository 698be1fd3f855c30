/*
 * Holds what a provider returns for a spawned character: the character, its despawn action, and an
 * optional visibility callback, default behaviour and default faction. Each optional value stays
 * null when a provider does not pass it.
 */
using System;
using m2d;

namespace CradleLoader.AI
{
    internal sealed class NpcSpawnResult
    {
        internal NpcSpawnResult(M2Attackable character, Action despawn,
            Action<bool> setVisible = null, string defaultBehavior = null, string defaultFaction = null)
        {
            Character = character;
            Despawn = despawn;
            SetVisible = setVisible;
            DefaultBehavior = defaultBehavior;
            DefaultFaction = defaultFaction;
        }

        internal M2Attackable Character { get; }
        internal Action Despawn { get; }
        internal Action<bool> SetVisible { get; }
        internal string DefaultBehavior { get; }
        internal string DefaultFaction { get; }
    }
}
