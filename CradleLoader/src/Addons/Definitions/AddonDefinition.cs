/*
 * Abstract base for every add-on record, fixing its identifier, behaviour type and providing
 * assembly at construction; only the icon image factory can be set later, from inside this
 * assembly.
 */
using System;
using System.Reflection;

namespace CradleLoader.Addons.Definitions;

public abstract class AddonDefinition
{
    protected AddonDefinition(string id, Type behaviorType, Assembly providerAssembly)
    {
        Id = id;
        BehaviorType = behaviorType;
        ProviderAssembly = providerAssembly;
    }

    public string Id { get; }

    public Type BehaviorType { get; }

    public Assembly ProviderAssembly { get; }

    public Func<XX.MImage> IconImage { get; internal set; }
}
