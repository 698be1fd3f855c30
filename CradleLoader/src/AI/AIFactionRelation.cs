/*
 * How one faction stands toward another. Only Hostile lets their members hit and target each
 * other.
 */
namespace CradleLoader.AI;

public enum AIFactionRelation
{
    Friendly,
    Hostile,
    Neutral
}
