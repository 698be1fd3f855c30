using System;

namespace CradleLoader.Map.Elements
{
    /// <summary>
    /// Registers an <see cref="MapElement"/> subclass under a name prefix.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public sealed class CLMapElementAttribute : Attribute
    {
        /// <param name="prefix">The name prefix the element is registered under.</param>
        public CLMapElementAttribute(string prefix) { Prefix = prefix; }

        /// <summary>The name prefix the element is registered under.</summary>
        public string Prefix { get; }

        /// <summary>Title shown in the element browser.</summary>
        public string DisplayName { get; set; }

        /// <summary>Grouping in the element browser.</summary>
        public string Category { get; set; }

        /// <summary>One line on what the element does.</summary>
        public string Description { get; set; }

        /// <summary>
        /// A Pxls source used to preview the element in the element browser.
        /// </summary>
        public string PreviewPxls { get; set; }

        /// <summary>Which pose of <see cref="PreviewPxls"/> the browser shows.</summary>
        public string PreviewPose { get; set; }
    }
}
