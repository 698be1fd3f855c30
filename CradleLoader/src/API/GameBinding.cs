/*
 * Hands the facade, the watches and the console the live world's objects: the game runtime
 * (NelM2DBase), its current map, player, night controller, item manager and storages, game menu
 * and quest tracker. Every member is read from the runtime on each call and is null outside a
 * world, where the game has no NelM2DBase instance.
 */
using m2d;
using nel;
using nel.gm;

namespace CradleLoader.API
{
	internal static class GameBinding
	{
		/// <summary>The world's game runtime, or null outside a world.</summary>
		internal static NelM2DBase NelM2D
			=> M2DBase.Instance as NelM2DBase;

		internal static Map2d CurrentMap => NelM2D?.curMap;

		internal static PR Player => NelM2D?.PlayerNoel;

		internal static NightController Night => NelM2D?.NightCon;

		internal static NelItemManager ItemManager => NelM2D?.IMNG;

		/// <summary>The player's main item storage.</summary>
		internal static ItemStorage Inventory => ItemManager?.getInventory();

		/// <summary>The storage of precious items (the enhancer slot item among them).</summary>
		internal static ItemStorage PreciousStorage => ItemManager?.getInventoryPrecious();

		/// <summary>The storage of obtained enhancers, whose grade bit 2 marks the active ones.</summary>
		internal static ItemStorage EnhancerStorage => ItemManager?.getInventoryEnhancer();

		internal static UiGameMenu Menu => NelM2D?.GM;

		internal static QuestTracker Quests => NelM2D?.QUEST;
	}
}
