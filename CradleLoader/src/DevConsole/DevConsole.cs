/*
 * Gives mods a public entry point to the console, and turns text typed into commands into game
 * items and completion lists. Print, Warn and Error only add lines of a given kind to the log;
 * Register wraps the handler into a command tagged with the calling mod's name. GameTargets.Item
 * narrows a query in stages, from exact keys to partial matches, and throws ConsoleUsageException
 * with a readable message when none or several remain. ItemNames and Completions supply addon and
 * native ids for suggestions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using CradleLoader.Loader;

namespace CradleLoader.DevConsole
{
    public sealed class DevConsoleAPI
    {
        /// <summary>
        /// The constructor is internal, so mods cannot create their own instance.
        /// </summary>
        internal DevConsoleAPI() { }

        public bool IsEnabled { get { return ConsoleRuntime.IsEnabled; } }
        public bool IsOpen { get { return ConsoleView.IsOpen; } }

        public void Print(string text) { ConsoleLog.Add(text, ConsoleLineKind.Normal); }
        public void Warn(string text) { ConsoleLog.Add(text, ConsoleLineKind.Warning); }
        public void Error(string text) { ConsoleLog.Add(text, ConsoleLineKind.Error); }

        public bool Execute(string line)
        {
            return CommandRegistry.Execute(line, false);
        }

        /// <summary>
        /// NoInlining keeps this method as its own stack frame, so GetCallingAssembly returns the
        /// mod's assembly rather than the assembly of whatever called an inlined copy.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Register(string name, string description, Func<string[], object> handler, string usage = null)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A command needs a name.", "name");
            if (handler == null) throw new ArgumentNullException("handler");
            var caller = System.Reflection.Assembly.GetCallingAssembly();
            // Falls back to the assembly's short name when the assembly does not belong to a known
            // mod.
            string mod = ModulesAPI.ModNameOf(caller) ?? caller.GetName().Name;
            // The name is trimmed, and a null description or usage becomes an empty string.
            CommandRegistry.Add(new ConsoleCommand(name.Trim(), description ?? string.Empty, usage ?? string.Empty, mod,
                args => handler(args)) { FromCode = true });
        }
    }

    internal static class GameTargets
    {
        /// <summary>
        /// Returns a single item or throws ConsoleUsageException; the stages below stop at the
        /// first one that gives exactly one result.
        /// </summary>
        internal static nel.NelItem Item(string text)
        {
            string query = (text ?? string.Empty).Trim();
            if (query.Length == 0) throw new ConsoleUsageException("Which item?");
            if (nel.NelItem.OData == null) throw new ConsoleUsageException("The game hasn't loaded its items yet.");

            // An exact native key is tried first, then an addon id translated to its native key.
            nel.NelItem exact = nel.NelItem.GetById(query, true);
            if (exact != null) return exact;
            string addon = AddonItemKey(query);
            if (addon != null) { exact = nel.NelItem.GetById(addon, true); if (exact != null) return exact; }

            var all = new List<nel.NelItem>();
            foreach (var item in nel.NelItem.OData.Values) if (item != null) all.Add(item);

            var named = new List<nel.NelItem>();
            // Localized names are compared ignoring case; one hit is returned, and several hits
            // become the candidate list without trying partial matches.
            foreach (var item in all) if (string.Equals(Name(item), query, StringComparison.OrdinalIgnoreCase)) named.Add(item);
            if (named.Count == 1) return named[0];

            List<nel.NelItem> matches = named.Count > 1 ? named : new List<nel.NelItem>();
            // Otherwise any item whose key or name contains the query counts; for example, "pot"
            // matches every key or name with "pot" anywhere in it.
            if (matches.Count == 0)
                foreach (var item in all)
                    if (item.key.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        Name(item).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                        matches.Add(item);

            if (matches.Count == 1) return matches[0];
            if (matches.Count == 0) throw new ConsoleUsageException("No item matches '" + query + "'. Try items " + query + ".");

            var names = new List<string>();
            // Lists at most eight keys; with 12 matches, the message gives the count 12 and eight
            // keys followed by an ellipsis.
            foreach (var item in matches) { if (names.Count == 8) break; names.Add(item.key); }
            throw new ConsoleUsageException("'" + query + "' matches " + matches.Count + " items: " + string.Join(", ", names.ToArray()) + (matches.Count > 8 ? ", …" : "") + ". Use the key.");
        }

        internal static string AddonItemKey(string id)
        {
            return CradleLoader.Addons.Adapters.AliceItemCatalogAdapter.NativeKeyOfAddonId(
                CradleLoader.Addons.CLAddonsAPI.Catalog, id);
        }

        internal static string Name(nel.NelItem item)
        {
            // Falls back to the key when the localized name is null or its lookup throws, so
            // matching always has a string.
            try { return item.getLocalizedName(0) ?? item.key; } catch { return item.key; }
        }

        internal static IEnumerable<string> ItemNames()
        {
            // Addon ids come before native keys; with no item data loaded, only addon ids remain.
            var dataKeys = nel.NelItem.OData != null ? (ICollection<string>)nel.NelItem.OData.Keys : null;
            IEnumerable<string> keys = dataKeys != null ? dataKeys : new string[0];
            return Completions("addon").Concat(keys);
        }

        internal static IEnumerable<string> Completions(string kind)
        {
            var catalog = CradleLoader.Addons.CLAddonsAPI.Catalog;
            // Without an addon catalog every kind yields an empty list, and unknown kinds do too.
            if (catalog == null) return new string[0];
            switch (kind)
            {
                case "plugin": return catalog.Plugins.Select(x => x.Id);
                case "skill": return catalog.Skills.Select(x => x.Id);
                // The addon kind covers item, plugin and skill ids, in that order.
                case "addon": return catalog.Items.Select(x => x.Item.Id).Concat(catalog.Plugins.Select(x => x.Id)).Concat(catalog.Skills.Select(x => x.Id));
                case "command": return CommandRegistry.All.Select((ConsoleCommand x) => x.Name);
            }
            return new string[0];
        }
    }
}
