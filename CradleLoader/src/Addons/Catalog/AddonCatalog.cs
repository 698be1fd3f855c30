/*
 * The add-on content read at start-up: items (each with the game key it is installed under),
 * plugins and skills, plus the callback each record's document named. It is built once by
 * AddonsModule and never changes. CreateBehavior gives an object that runs a record's callbacks:
 * a method of the record's behaviour type with the callback's name, static or on a new instance,
 * taking no argument or the event's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CradleLoader.Addons.Definitions;
using CradleLoader.Addons.Runtime;

namespace CradleLoader.Addons.Catalog;

/// <summary>An add-on item and the key of the game item made for it.</summary>
public sealed class ItemRegistration
{
    internal ItemRegistration(ItemDefinition item, string nativeKey)
    {
        Item = item;
        NativeKey = nativeKey;
    }

    public ItemDefinition Item { get; }

    internal string NativeKey { get; }
}

public sealed class AddonCatalog
{
    /// <summary>
    /// Callback name by record; a record whose document set no callback has no entry.
    /// </summary>
    private readonly Dictionary<AddonDefinition, string> callbacks;

    internal AddonCatalog(IReadOnlyList<ItemRegistration> items, IReadOnlyList<PluginDefinition> plugins,
        IReadOnlyList<SkillDefinition> skills, Dictionary<AddonDefinition, string> callbacks)
    {
        Items = items;
        Plugins = plugins;
        Skills = skills;
        this.callbacks = callbacks;
    }

    public IReadOnlyList<ItemRegistration> Items { get; }

    public IReadOnlyList<PluginDefinition> Plugins { get; }

    public IReadOnlyList<SkillDefinition> Skills { get; }

    public PluginDefinition GetPlugin(string id) => Plugins.FirstOrDefault(p => p.Id == id);

    public SkillDefinition GetSkill(string id) => Skills.FirstOrDefault(s => s.Id == id);

    /// <summary>
    /// An IFoodBehavior and IGrenadeBehavior that calls the record's callback, or null when the
    /// record has no behaviour type.
    /// </summary>
    public object CreateBehavior(AddonDefinition definition)
    {
        if (definition?.BehaviorType == null) return null;
        callbacks.TryGetValue(definition, out string callback);
        return new AddonBehavior(definition.BehaviorType, callback);
    }
}

/// <summary>
/// Finds each callback on the behaviour type by name when it is called, so a missing or
/// ill-shaped method fails that call alone.
/// </summary>
internal sealed class AddonBehavior : IFoodBehavior, IGrenadeBehavior
{
    private readonly Type type;
    private readonly string callback;
    private object instance;

    internal AddonBehavior(Type type, string callback)
    {
        this.type = type;
        this.callback = callback;
    }

    public void OnEat(IFoodEaten eaten) => Run(eaten);

    public void OnExplode(IGrenadeExplosion explosion) => Run(explosion);

    /// <summary>Runs the callback the record's document named, if it named one.</summary>
    internal void Run(object argument) => Invoke(callback, argument);

    /// <summary>Does nothing when name is null. Exceptions of the callback come out unwrapped.</summary>
    internal void Invoke(string name, object argument)
    {
        if (name == null) return;
        MethodInfo method = type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)
            ?? throw new MissingMethodException(type.FullName, name);
        if (!method.IsStatic && instance == null) instance = Activator.CreateInstance(type, nonPublic: true);
        object[] arguments = method.GetParameters().Length == 0 ? Array.Empty<object>() : new[] { argument };
        try { method.Invoke(method.IsStatic ? null : instance, arguments); }
        catch (TargetInvocationException e) { throw AddonDiagnostics.Unwrap(e); }
    }
}
