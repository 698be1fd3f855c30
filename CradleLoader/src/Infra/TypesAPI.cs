/*
 * Lists the types of an assembly for the loader's scans and for mods. Of returns what the assembly
 * can load: when some of its types fail to load (a missing dependency of a mod), the ones that did
 * load are still returned, and an assembly that cannot be read at all gives no types. The With
 * queries pair each type carrying an attribute with that attribute, over the loaded plugins or
 * over every assembly in the AppDomain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CradleLoader.Infra
{
    /// <summary>
    /// Safe type enumeration over mod and plugin assemblies.
    /// </summary>
    public sealed class TypesAPI
    {
        internal TypesAPI() { }

        /// <summary>
        /// The loadable types of an assembly, nested types included. Types that fail to
        /// load are left out instead of failing the whole call.
        /// </summary>
        public IEnumerable<Type> Of(Assembly assembly)
        {
            if (assembly == null) throw new ArgumentNullException(nameof(assembly));
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Types holds null for every type that could not be loaded.
                return e.Types.Where(type => type != null).ToArray();
            }
            catch (Exception)
            {
                return Array.Empty<Type>();
            }
        }

        /// <summary>
        /// Types of loaded plugins and mod packages that carry <typeparamref name="TAttr"/>,
        /// each with its attribute.
        /// </summary>
        public IEnumerable<(Type, TAttr)> InPluginsWith<TAttr>() where TAttr : Attribute
            => With<TAttr>(CLAPI.Modules.PluginAssemblies);

        /// <summary>
        /// Types of every assembly loaded in the AppDomain that carry
        /// <typeparamref name="TAttr"/>, each with its attribute.
        /// </summary>
        public IEnumerable<(Type, TAttr)> InAppDomainWith<TAttr>() where TAttr : Attribute
            => With<TAttr>(AppDomain.CurrentDomain.GetAssemblies());

        private IEnumerable<(Type, TAttr)> With<TAttr>(IEnumerable<Assembly> assemblies) where TAttr : Attribute
        {
            foreach (Assembly assembly in assemblies)
            {
                foreach (Type type in Of(assembly))
                {
                    TAttr attribute;
                    // A type whose attributes cannot be read (a missing attribute dependency) is
                    // skipped alone.
                    try { attribute = type.GetCustomAttribute<TAttr>(false); }
                    catch (Exception) { continue; }
                    if (attribute != null) yield return (type, attribute);
                }
            }
        }
    }
}
