using System;

namespace CradleLoader.Map.Elements
{
    /// <summary>
    /// Marks a string property as one of an <see cref="MapElement"/> type's parameters.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    public sealed class CLElementParamAttribute : Attribute
    {
        /// <param name="key">The parameter name written in the map.</param>
        public CLElementParamAttribute(string key) { Key = key; }

        /// <summary>The parameter name written in the map.</summary>
        public string Key { get; }

        /// <summary>One line on what the parameter does and what value it takes.</summary>
        public string Description { get; set; }
    }
}
