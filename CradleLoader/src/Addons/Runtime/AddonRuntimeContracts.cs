/*
 * The contracts between the add-on runtime and the game adapters: the obtained and enabled state
 * of plugins and skills, what a food's eat, a grenade's explosion and an item's use report to the
 * mod's callback, and the operations a stat modifier may apply.
 */
namespace CradleLoader.Addons.Runtime;

/// <summary>Obtained and enabled state of add-on plugins and skills, by id.</summary>
public interface IAddonStateStore
{
    bool IsObtained(string id);

    bool IsEnabled(string id);
}

public interface IFoodBehavior
{
    void OnEat(IFoodEaten eaten);
}

/// <summary>One eat of an add-on food by the player.</summary>
public interface IFoodEaten
{
    string ItemId { get; }

    /// <summary>How much of the dish the stomach took, from 0 to 1.</summary>
    float Amount { get; }

    bool Drink { get; }
}

public interface IGrenadeBehavior
{
    void OnExplode(IGrenadeExplosion explosion);
}

/// <summary>One explosion of an add-on grenade, in map coordinates.</summary>
public interface IGrenadeExplosion
{
    string ItemId { get; }

    int Grade { get; }

    float X { get; }

    float Y { get; }

    float Radius { get; }
}

/// <summary>One use of an add-on plain item or chest by the player.</summary>
public interface IItemUsed
{
    string ItemId { get; }

    int Grade { get; }
}

/// <summary>
/// How a ModifierContribution applies its value. No code builds a contribution yet, so no
/// operation is named.
/// </summary>
public enum ModifierOperation
{
}
