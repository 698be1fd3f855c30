using System;

namespace CradleLoader.AI.Registration
{
    /// <summary>
    /// Marks a class for automatic CNPC registration.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class CnpcAutoRegistrationAttribute : Attribute
    {
    }
}
