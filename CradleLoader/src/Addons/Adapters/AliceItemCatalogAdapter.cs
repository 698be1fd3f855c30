/*
 * Maps an add-on item id to the key of the game item installed for it. The key is fixed when the
 * documents are read, so an id resolves even before the game's item table exists; whether a game
 * item with that key exists is the caller's lookup.
 */
using System.Linq;
using CradleLoader.Addons.Catalog;

namespace CradleLoader.Addons.Adapters;

internal static class AliceItemCatalogAdapter
{
    /// <summary>Prefix of every add-on item's key in the game's item table.</summary>
    internal const string KeyPrefix = "cl_item_";

    /// <summary>Null for a null catalog or an id the catalog has no item for.</summary>
    internal static string NativeKeyOfAddonId(AddonCatalog catalog, string id)
    {
        return catalog?.Items.FirstOrDefault(r => r.Item.Id == id)?.NativeKey;
    }
}
