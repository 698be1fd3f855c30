/*
 * Game-side console commands that list and change items, gold, story flags, the current map and
 * Addons plugins and skills. The Player and Items properties throw a usage error until a save or
 * new game is loaded. Commands that change state read one of them first, often discarding the
 * value, so they fail with that message instead of acting without a game. Item arguments arrive
 * already resolved as NelItem values. The Addons commands check the catalog for the id before
 * changing anything, then report the resulting state from CLAddonsAPI.State, and a false result
 * from a setter becomes a usage error that names the likely reason.
 */
using CradleLoader.Addons;
using CradleLoader.Addons.Authoring;
using CradleLoader.Addons.Catalog;
using nel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using static CradleLoader.DevConsole.GameTargets;

namespace CradleLoader.DevConsole {

	internal static class GameCommands {

		/// <summary>
		/// A null from GameBinding becomes the usage error, so reading this property doubles as a
		/// loaded-game check.
		/// </summary>
		private static PR Player
			=> CradleLoader.API.GameBinding.Player
				?? throw new ConsoleUsageException("Load a save or start a new game first.");

		private static NelItemManager Items
			=> CradleLoader.API.GameBinding.ItemManager
				?? throw new ConsoleUsageException("Load a save or start a new game first.");

		// ------------------------------------------------------------------
		//  Items, inventory, gold
		// ------------------------------------------------------------------

		[CLCommand("items", Description = "List items whose key or name contains the filter (Addons items show their id).")]
		private static string ListItems(string filter = "") {
			if (NelItem.OData == null)
				throw new ConsoleUsageException("The game hasn't loaded its items yet.");
			// This maps a game item key back to its Addons id, so the list can show and match
			// Addons ids. Ids whose key comes back null are left out.
			var addonIds = new Dictionary<string, string>(StringComparer.Ordinal);
			foreach (var addonId in Completions("addon")) {
				var key = AddonItemKey(addonId);
				if (key != null) addonIds[key] = addonId;
			}
			// An empty filter keeps every non-null item; otherwise the key, the display name or
			// the Addons id must contain the filter, ignoring case.
			var matching = NelItem.OData.Values.Where(x => x != null
				&& (filter.Length == 0
					|| x.key.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
					|| Name(x).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
					|| (addonIds.TryGetValue(x.key, out var addon)
						&& addon.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)))
				.ToList();
			var main = CLAPI.Game.Inventory.Main;
			// Only 60 rows are printed, but the header counts every match. The held count is shown
			// only when there is a main inventory and the count is above zero.
			var rows = matching.Take(60).Select(x => "  "
				+ (addonIds.TryGetValue(x.key, out var addon) ? addon + "  (" + x.key + ")" : x.key) + "  "
				+ Name(x) + (main != null && main.getCount(x) > 0 ? "  ×" + main.getCount(x) : ""));
			return matching.Count + " items" + (matching.Count > 60 ? " (first 60)" : "")
				+ "\n" + string.Join("\n", rows);
		}

		[CLCommand("give", Description = "Give the player an item (key, Addons id or name), as if picked up.")]
		private static string Give(NelItem item, int count = 1, int grade = 0) {
			// A count of zero or less is rejected before anything is added.
			if (count < 1)
				throw new ConsoleUsageException("Count must be at least 1.");
			// This is evaluated only so that it throws when no game is loaded.
			_ = Player;
			// Grade is clamped to 0–4, so grade 7 gives 4 and -2 gives 0. The returned put can be
			// below count, and the reply reports that.
			var put = Items.getItem(item, count, Mathf.Clamp(grade, 0, 4));
			return "Got " + put + "× " + Name(item) + " (" + item.key + ")"
				+ (put < count ? "; the rest didn't fit" : "");
		}

		[CLCommand("take", Description = "Remove an item from the player's storage.")]
		private static string Take(NelItem item, int count = 1) {
			_ = Player;
			// Falls back to the main inventory when no storage is found for the item.
			var storage = Items.getStorageFor(item) ?? CLAPI.Game.Inventory.Main;
			var have = storage.getCount(item);
			// This removes no more than is held: asking for 5 with 3 held removes 3. When nothing
			// is held, the reply says so without touching the storage.
			var removed = Math.Min(count, have);
			if (removed <= 0)
				return "The player has no " + Name(item) + ".";
			storage.Reduce(item, removed, -1, takeout_max: true, substitute: false);
			// The remaining count is read after Reduce, so it reflects the removal.
			return "Removed " + removed + "× " + Name(item) + "; " + storage.getCount(item) + " left.";
		}

		[CLCommand("use", Description = "Use an item as the player would: its effects apply (it doesn't need to be in the inventory and isn't used up).")]
		private static string Use(NelItem item, int grade = 0) {
			var player = Player;
			var storage = Items.getStorageFor(item) ?? CLAPI.Game.Inventory.Main;
			// The item is used directly, without checking that the storage holds it; a result of 0
			// gets the "nothing happened" note.
			var result = item.Use(player, storage, Mathf.Clamp(grade, 0, 4), player);
			return "Use " + item.key + " → " + result
				+ (result == 0 ? " (nothing happened / rejected)" : "");
		}

		[CLCommand("heal", Description = "Restore the player's HP and MP and clear EP.")]
		private static string Heal() {
			var player = Player;
			// After cureFull, cureHp adds maxhp truncated to int, and the reply reads hp and mp
			// back from the player.
			player.cureFull(false, hp: true, mp: true, ep: true, duration: false);
			player.cureHp((int)player.maxhp);
			return "HP " + player.hp + "/" + player.maxhp + ", MP " + player.mp + "/" + player.maxmp;
		}

		[CLCommand("money", Description = "Show the gold, or add (negative: spend) some.")]
		private static string Money(int? amount = null) {
			// No amount, or zero, only shows the gold and needs no loaded game.
			if (amount.HasValue && amount.Value != 0) {
				_ = Player;
				// Positive amounts are added. For negative ones the negation goes through long, so
				// int.MinValue can't overflow: -2147483648 becomes 2147483648 and is capped at
				// int.MaxValue before Spend, and a false Spend is reported as not enough gold.
				if (amount.Value > 0)
					CLAPI.Game.Economy.Add(API.GameCurrency.Gold, amount.Value);
				else if (!CLAPI.Game.Economy.Spend(API.GameCurrency.Gold, (int)Math.Min(-(long)amount.Value, int.MaxValue)))
					throw new ConsoleUsageException("Not enough gold.");
			}
			return "Gold: " + CLAPI.Game.Economy.GetAmount(API.GameCurrency.Gold);
		}

		[CLCommand("flag", Description = "Show or set a story flag (GF named flag).")]
		private static string Flag(string key, bool? value = null) {
			if (!CLAPI.Game.Progress.IsReady)
				throw new ConsoleUsageException("Load a save or start a new game first.");
			// SetFlag returns false for keys the game doesn't define, so this command never
			// creates a flag.
			if (value.HasValue && !CLAPI.Game.Progress.SetFlag(key, value.Value))
				throw new ConsoleUsageException("'" + key + "' isn't a flag of this game version; flags can't be created.");
			// An undefined key reads as (not set) instead of false.
			return key + " = " + (CLAPI.Game.Progress.IsFlagDefined(key)
				? (CLAPI.Game.Progress.GetFlag(key) ? "true" : "false") : "(not set)");
		}

		// ------------------------------------------------------------------
		//  Maps
		// ------------------------------------------------------------------

		[CLCommand("map", Description = "Show the current map, or jump to another one (no transition, player goes to the map's start point).")]
		private static string Map(string key = null) {
			if (key != null) {
				_ = Player;
				try {
					// A null result from ChangeMap is reported as no game loaded, and an
					// ArgumentException from it is passed on as a usage error with its own
					// message.
					if (CLAPI.Game.World.ChangeMap(key) == null)
						throw new ConsoleUsageException("Load a save or start a new game first.");
				} catch (ArgumentException e) {
					throw new ConsoleUsageException(e.Message);
				}
			}
			// The current map is read after any change, so the reply shows the map the player is
			// on now.
			return "Map: " + (CLAPI.Game.World.CurrentMap?.key ?? "(none)");
		}

		// ------------------------------------------------------------------
		//  Addons
		// ------------------------------------------------------------------

		[CLCommand("addons", Description = "List the Addons items, plugins and skills with their state.")]
		private static string Addons() {
			// Without a catalog the command fails, and when there is no main inventory the item
			// counts are left off.
			var catalog = CradleLoader.Addons.CLAddonsAPI.Catalog
				?? throw new ConsoleUsageException("Addons isn't ready.");
			var store = CradleLoader.Addons.CLAddonsAPI.State;
			var main = CLAPI.Game.Inventory.Main;
			var sb = new StringBuilder();
			sb.Append("Items:\n");
			foreach (var item in catalog.Items.OrderBy(x => x.Item.Id)) {
				var behavior = item.Item.BehaviorType;
				sb.Append("  ").Append(item.Item.Id).Append("  ");
				// Each Addons id is turned into its game key, and if no NelItem exists for it the
				// row reads (not installed).
				if (nel.NelItem.GetById(AddonItemKey(item.Item.Id), true) is NelItem i) {
					sb.Append(Name(i));
					if (main != null)
						sb.Append("  ×").Append(main.getCount(i));
				} else {
					sb.Append("(not installed)");
				}
				// OnUse marks items whose BehaviorType is set.
				sb.Append(behavior == null ? "" : "  OnUse").Append('\n');
			}
			sb.Append("Plugins:\n");
			// Each plugin row shows the item it comes from, then obtained and equipped as read
			// from CLAddonsAPI.State.
			foreach (var p in catalog.Plugins.OrderBy(x => x.Id))
				sb.Append("  ").Append(p.Id).Append("  from ").Append(p.ItemId).Append("  ")
					.Append(store.IsObtained(p.Id) ? "obtained" : "-")
					.Append(store.IsEnabled(p.Id) ? ", equipped" : "").Append('\n');
			sb.Append("Skills:\n");
			foreach (var s in catalog.Skills.OrderBy(x => x.Id))
				sb.Append("  ").Append(s.Id).Append("  from ").Append(s.ItemId)
					.Append(" (").Append(s.Unlock).Append(")  ")
					.Append(store.IsObtained(s.Id) ? "learned" : "-")
					.Append(store.IsEnabled(s.Id) ? ", on" : "").Append('\n');
			return sb.ToString().TrimEnd();
		}

		public enum PluginAction { Show, Get, Drop, On, Off }

		[CLCommand("plugin", Description = "Show, get, drop, equip (on) or unequip (off) an Addons plugin.")]
		[CLCommandCompletion(0, "plugin")]
		private static string Plugin(string id, PluginAction action = PluginAction.Show) {
			// The id is checked against the catalog first, so an unknown id, or a missing catalog,
			// fails before any state changes.
			if (CradleLoader.Addons.CLAddonsAPI.Catalog?.GetPlugin(id) == null)
				throw new ConsoleUsageException($"No Addons plugin '{id}'. See addons.");
			// Show changes nothing and counts as success; every other action reports its setter's
			// result.
			var ok = action switch {
				PluginAction.Get => CradleLoader.Addons.CLAddonsAPI.SetPluginObtained(id, true),
				PluginAction.Drop => CradleLoader.Addons.CLAddonsAPI.SetPluginObtained(id, false),
				PluginAction.On => CradleLoader.Addons.CLAddonsAPI.SetPluginEnabled(id, true),
				PluginAction.Off => CradleLoader.Addons.CLAddonsAPI.SetPluginEnabled(id, false),
				_ => true
			};
			// This is built after the action, so it shows the new state and slot use even when the
			// action failed.
			var line = id + ": "
				+ (CradleLoader.Addons.CLAddonsAPI.State.IsObtained(id) ? "obtained" : "not obtained")
				+ (CradleLoader.Addons.CLAddonsAPI.State.IsEnabled(id) ? ", equipped" : "")
				+ "  (slots " + ENHA.using_slot + "/" + ENHA.max_slot + ")";
			if (ok)
				return line;
			// A failed On for an obtained plugin is put down to enhancer slots. Any other failure
			// asks whether a save is loaded and, for On, whether the plugin is obtained.
			var reason = action == PluginAction.On
				&& CradleLoader.Addons.CLAddonsAPI.State.IsObtained(id)
					? "not enough free enhancer slots; unequip something, or give enhancer_slot"
					: "is a save loaded" + (action == PluginAction.On
						? ", and is the plugin obtained (plugin " + id + " get)?" : "?");
			throw new ConsoleUsageException(action + " didn't go through: " + reason + ". " + line);
		}

		public enum SkillAction { Show, Learn, Forget, On, Off, Trigger }

		[CLCommand("skill", Description = "Show, learn, forget, turn on, turn off or trigger (as if its key were pressed) an Addons skill.")]
		[CLCommandCompletion(0, "skill")]
		private static string Skill(string id, SkillAction action = SkillAction.Show) {
			if (CradleLoader.Addons.CLAddonsAPI.Catalog?.GetSkill(id) == null)
				throw new ConsoleUsageException($"No Addons skill '{id}'. See addons.");
			// Trigger uses TriggerSkill's result, and Show always succeeds.
			var ok = action switch {
				SkillAction.Learn => CradleLoader.Addons.CLAddonsAPI.SetSkillObtained(id, true),
				SkillAction.Forget => CradleLoader.Addons.CLAddonsAPI.SetSkillObtained(id, false),
				SkillAction.On => CradleLoader.Addons.CLAddonsAPI.SetSkillEnabled(id, true),
				SkillAction.Off => CradleLoader.Addons.CLAddonsAPI.SetSkillEnabled(id, false),
				SkillAction.Trigger => CradleLoader.Addons.CLAddonsAPI.TriggerSkill(id),
				_ => true
			};
			var skill = CradleLoader.Addons.CLAddonsAPI.Catalog.GetSkill(id);
			// State is read after the action. An empty TriggerKey marks the skill passive;
			// otherwise the key is shown through AddonSkillKeys.Display.
			var state = id + ": "
				+ (CradleLoader.Addons.CLAddonsAPI.State.IsObtained(id) ? "learned" : "not learned")
				+ (CradleLoader.Addons.CLAddonsAPI.State.IsEnabled(id) ? ", on" : "")
				+ (string.IsNullOrEmpty(skill.TriggerKey) ? ", passive"
					: ", key " + AddonSkillKeys.Display(skill.TriggerKey));
			if (ok)
				return action == SkillAction.Trigger ? "Triggered. " + state : state;
			// A failed Trigger is explained by whether the skill has a trigger key, and other
			// failed actions ask whether a save is loaded.
			var reason = action == SkillAction.Trigger
				? (string.IsNullOrEmpty(skill.TriggerKey)
					? "the skill has no trigger key"
					: "the skill must be learned and on (and its Trigger threw, if it's both — see the log)")
				: "is a save loaded?";
			throw new ConsoleUsageException(action + " didn't go through: " + reason + ". " + state);
		}
	}
}
