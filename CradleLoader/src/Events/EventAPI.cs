/*
 * Lets mods add commands that event scripts can call. RegisterCommand validates and normalizes the
 * name through EventCommandRegistry and attributes the command to the calling mod. It then passes
 * the key, handler and owner to the registry and returns the registry's answer.
 * CLEventCommandAttribute carries one command name on a single method.
 */
using CradleLoader.Loader;
using System;
using System.Reflection;

namespace CradleLoader.Events
{
    /// <summary>
    /// Marks a mod method as an event command with the given name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public sealed class CLEventCommandAttribute : Attribute
    {
        public CLEventCommandAttribute(string name)
        {
            Name = name;
        }
        public string Name { get; }
    }

    /// <summary>Event scripts: commands registered here are callable from event scripts.</summary>
    public sealed class EventAPI
    {
        internal EventAPI() { }

        /// <summary>
        /// Registers an event command: when a script event runs <c>{NAME,arg,...}</c>,
        /// <paramref name="handler"/> receives the arguments and decides the outcome.
        /// <para>
        /// Names use only A-Z, 0-9 and '_'.
        /// </para>
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool RegisterCommand(string name, Func<string[], EventCommandResult> handler)
        {
            // The name is checked before the handler, so an invalid name throws ArgumentException
            // even when the handler is also null.
            if (!EventCommandRegistry.TryNormalize(name, out string key))
            {
                throw new ArgumentException($"Event command names use only A-Z, 0-9 and '_', and cannot be empty.", nameof(name));
            }
            if (handler == null) throw new ArgumentNullException(nameof(handler));

            // Attribute to the calling assembly's mod name, else its assembly name.
            Assembly assembly = Assembly.GetCallingAssembly();
            // NoInlining keeps GetCallingAssembly on the mod that called this method; when
            // ModNameOf gives null the assembly's simple name is used, and the same owner string
            // fills both of Add's last two arguments.
            string owner = ModulesAPI.ModNameOf(assembly) ?? assembly.GetName().Name;
            return EventCommandRegistry.Add(key, handler, owner, owner);
        }
    }
}
