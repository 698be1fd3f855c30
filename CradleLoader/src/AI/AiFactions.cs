/*
 * Keeps a side table of per-mover overrides (faction, tint, aura and a saved target search), keyed
 * by reference identity, together with a table of relations between faction pairs in which player
 * and enemy are hostile unless changed. Initialize must run once so that map closes prune entries
 * for the closed map and for destructed movers. The setters create entries lazily through EntryOf
 * and drop them through Compact once every field is empty. SetFaction also calls RefreshSearch,
 * which swaps an enemy's target search to FindHostileTarget and later restores it. Of resolves a
 * mover's faction through fallbacks, and the hostility queries (Vetoes, IsHostile, SideBits and
 * the map scan) build on it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using m2d;
using nel;
using UnityEngine;

namespace CradleLoader.AI
{
    /// <summary>
    /// Per-mover faction, tint and aura overrides for AI actors, plus the relations between factions.
    /// <para>Entries are dropped when their map closes or their mover is destructed.</para>
    /// <para><c>"player"</c>, <c>"enemy"</c> and <c>"neutral"</c> are built in; player and enemy are
    /// mutually hostile by default.</para>
    /// </summary>
    internal static class AiFactions
    {
        /// <summary>Faction of the player.</summary>
        internal const string Player = "player";

        /// <summary>Faction of the game's enemies.</summary>
        internal const string Enemy = "enemy";

        /// <summary>Faction of movers that belong to neither side.</summary>
        internal const string Neutral = "neutral";

        /// <summary>Default tint color.</summary>
        internal static UnityEngine.Color DefaultTint = new UnityEngine.Color(0.6f, 0.85f, 1f, 1f);

        /// <summary>Default aura color.</summary>
        internal static UnityEngine.Color DefaultAura = new UnityEngine.Color(0.25f, 0.6f, 1f, 1f);

        /// <summary>
        /// Per-mover override record; a null field means no override for that aspect.
        /// </summary>
        internal sealed class Entry
        {
            internal string Faction;
            internal UnityEngine.Color? Tint;
            internal UnityEngine.Color? Aura;
            /// <summary>
            /// Map the entry belongs to, used by the map-close pruning; it is null for the player
            /// mover, so that mover's entry is removed only once it is destructed.
            /// </summary>
            internal Map2d Map;
            /// <summary>
            /// Enemy target search held before FindHostileTarget replaced it; while set, Compact
            /// keeps the entry alive even if every other override has been cleared.
            /// </summary>
            internal NAI.FnSearchPlayer OriginalSearch;
        }

        /// <summary>
        /// Uses reference identity and the identity hash, so any Equals or GetHashCode override on
        /// a mover type cannot merge or split entries.
        /// </summary>
        private sealed class MoverComparer : IEqualityComparer<M2Mover>
        {
            public bool Equals(M2Mover x, M2Mover y) => ReferenceEquals(x, y);
            public int GetHashCode(M2Mover obj) => RuntimeHelpers.GetHashCode(obj);
        }

        /// <summary>
        /// Guard so the MapClosed handler is added only once, however many times Initialize is
        /// called.
        /// </summary>
        private static bool subscribed;

        internal static void Initialize()
        {
            if (subscribed) return;
            subscribed = true;
            // Dead keys are collected first and removed afterwards, because removing from a
            // Dictionary while enumerating it throws.
            CLAPI.Game.Callbacks.MapClosed += (sender, data) =>
            {
                Map2d closed = data.Map;
                List<M2Mover> dead = new List<M2Mover>();
                foreach (KeyValuePair<M2Mover, Entry> pair in entries)
                {
                    if (pair.Key.destructed || pair.Value.Map == closed)
                        dead.Add(pair.Key);
                }
                foreach (M2Mover mover in dead)
                    entries.Remove(mover);
            };
        }

        /// <summary>
        /// Define only appends to this list and nothing removes from it, so a defined id stays
        /// defined.
        /// </summary>
        private static readonly List<string> defined = new List<string> { Player, Enemy, Neutral };

        private static readonly Dictionary<M2Mover, Entry> entries = new Dictionary<M2Mover, Entry>(
            new MoverComparer());

        /// <summary>
        /// Keys come from Key, so (a, b) and (b, a) share one slot and every relation is symmetric.
        /// </summary>
        private static readonly Dictionary<(string, string), AIFactionRelation> relations =
            new Dictionary<(string, string), AIFactionRelation>();

        internal static IReadOnlyList<string> Defined => defined;

        internal static bool HasEntries => entries.Count > 0;

        /// <summary>
        /// Defining an existing id is a no-op; an invalid id throws before anything is stored.
        /// </summary>
        internal static void Define(string id)
        {
            if (!IsValidId(id))
                throw new ArgumentException("Faction id must be 1-64 characters of a-z, 0-9, '_' or '.': " + id, nameof(id));
            if (!defined.Contains(id))
                defined.Add(id);
        }

        internal static bool IsDefined(string id) => id != null && defined.Contains(id);

        /// <summary>
        /// Example: "mod.guard_2" passes, while "Guard" fails on the uppercase letter and a
        /// 65-character id fails on length.
        /// </summary>
        internal static bool IsValidId(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length > 64)
                return false;
            foreach (char c in id)
            {
                if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '.'))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Both ids must be defined. Equal ids are rejected because RelationOf answers Friendly for
        /// them before it ever looks at stored relations.
        /// </summary>
        internal static void SetRelation(string a, string b, AIFactionRelation relation)
        {
            RequireDefined(a, nameof(a));
            RequireDefined(b, nameof(b));
            if (a == b) throw new ArgumentException("The relation of a faction with itself is fixed to Friendly.", nameof(b));
            relations[Key(a, b)] = relation;
        }

        /// <summary>
        /// Ids are not required to be defined here. Example: ("player", "enemy") with nothing
        /// stored maps to the key ("enemy", "player"), finds nothing and falls back to Hostile; an
        /// unknown pair falls back to Neutral.
        /// </summary>
        internal static AIFactionRelation RelationOf(string a, string b)
        {
            if (a == b) return AIFactionRelation.Friendly;
            if (relations.TryGetValue(Key(a, b), out AIFactionRelation explicitRelation))
                return explicitRelation;
            return DefaultRelation(a, b);
        }

        private static AIFactionRelation DefaultRelation(string a, string b)
        {
            if ((a == Player && b == Enemy) || (a == Enemy && b == Player))
                return AIFactionRelation.Hostile;
            return AIFactionRelation.Neutral;
        }

        /// <summary>
        /// Ordinal ordering, e.g. ("player", "enemy") becomes ("enemy", "player") because 'e' sorts
        /// before 'p'.
        /// </summary>
        private static (string, string) Key(string a, string b)
            => string.CompareOrdinal(a, b) <= 0 ? (a, b) : (b, a);

        /// <summary>Stored relations that differ from the default relation of their pair.</summary>
        internal static List<(string, string, AIFactionRelation)> ExplicitRelations()
        {
            // A stored value that equals its default is left out; e.g. SetRelation("player",
            // "enemy", Hostile) is stored but not listed.
            List<(string, string, AIFactionRelation)> result = new List<(string, string, AIFactionRelation)>();
            foreach (KeyValuePair<(string, string), AIFactionRelation> pair in relations)
            {
                if (pair.Value != DefaultRelation(pair.Key.Item1, pair.Key.Item2))
                    result.Add((pair.Key.Item1, pair.Key.Item2, pair.Value));
            }
            return result;
        }

        private static void RequireDefined(string id, string param)
        {
            if (!IsDefined(id))
                throw new ArgumentException("Faction '" + id + "' is not defined. Call Factions.Define first.", param);
        }

        /// <summary>
        /// Faction of a mover: its stored faction, otherwise the default faction of its NPC actor,
        /// otherwise <see cref="Player"/> for the player, <see cref="Enemy"/> for a <see cref="NelEnemy"/>,
        /// otherwise <see cref="Neutral"/>.
        /// </summary>
        internal static string Of(M2Mover mover)
        {
            // Checked in order: stored faction, then the NPC actor's default faction, then the
            // player and enemy types; the first hit wins.
            if (mover == null)
                return Neutral;
            if (TryGetFaction(mover, out string faction))
                return faction;
            AINpc npc = AIActorRegistry.Find(mover) as AINpc;
            if (npc != null && npc.DefaultFaction != null)
                return npc.DefaultFaction;
            if (mover is M2AttackableP)
                return Player;
            if (mover is NelEnemy)
                return Enemy;
            return Neutral;
        }

        /// <summary>True when a mover with a stored faction, other than the player, is hostile to the enemy faction.</summary>
        internal static bool HasNonPlayerBodiesHostileToEnemies(Map2d map)
        {
            // A null map scans entries on every map. Only bit 0 of SideBits (hostile to the enemy
            // faction) counts.
            if (entries.Count == 0)
                return false;
            foreach (KeyValuePair<M2Mover, Entry> pair in entries)
            {
                M2Mover mover = pair.Key;
                if (pair.Value.Faction == null || mover == null || mover.destructed || mover is M2AttackableP)
                    continue;
                if (map != null && mover.Mp != map)
                    continue;
                if ((SideBits(pair.Value.Faction) & 1) != 0)
                    return true;
            }
            return false;
        }

        internal static bool TryGetFaction(M2Mover mover, out string faction)
        {
            faction = null;
            // A destructed mover reports no faction even while its entry is still waiting to be
            // pruned.
            if (entries.Count == 0 || mover == null || mover.destructed)
                return false;
            if (!entries.TryGetValue(mover, out Entry entry) || entry.Faction == null)
                return false;
            faction = entry.Faction;
            return true;
        }

        /// <summary>Explicit aura color of a faction entry; no fallback.</summary>
        internal static bool TryGetAura(M2Mover mover, out Color aura)
        {
            // Unlike TryGetFaction, this does not check for destructed movers; without an aura the
            // output is white and false is returned.
            aura = Color.white;
            if (entries.Count == 0 || mover == null)
                return false;
            if (!entries.TryGetValue(mover, out Entry entry) || !entry.Aura.HasValue)
                return false;
            aura = entry.Aura.Value;
            return true;
        }

        /// <summary>
        /// Passing null clears the aura. Clearing on a mover that has no entry creates nothing and
        /// returns, and Compact drops the entry if the aura was its last field.
        /// </summary>
        internal static void SetAura(M2Mover mover, Color? aura)
        {
            if (mover == null) throw new ArgumentNullException(nameof(mover));
            Entry entry = EntryOf(mover, aura != null);
            if (entry == null) return;
            entry.Aura = aura;
            Compact(mover, entry);
        }

        /// <summary>Explicit tint color of a faction entry; no fallback.</summary>
        internal static bool TryGetTint(M2Mover mover, out Color tint)
        {
            tint = Color.white;
            if (entries.Count == 0 || mover == null)
                return false;
            if (!entries.TryGetValue(mover, out Entry entry) || !entry.Tint.HasValue)
                return false;
            tint = entry.Tint.Value;
            return true;
        }

        internal static void SetFaction(M2Mover mover, string faction)
        {
            if (mover == null) throw new ArgumentNullException(nameof(mover));
            // A null faction clears the override and skips validation; any non-null faction must
            // already be defined.
            if (faction != null) RequireDefined(faction, nameof(faction));
            Entry entry = EntryOf(mover, faction != null);
            if (entry != null)
            {
                entry.Faction = faction;
                Compact(mover, entry);
            }
            // Runs even when no entry was created or changed, so clearing a faction also restores
            // the original search.
            RefreshSearch(mover);
        }

        internal static void SetTint(M2Mover mover, Color? tint)
        {
            if (mover == null) throw new ArgumentNullException(nameof(mover));
            // White is stored as no tint: Tinted with white returns the color unchanged, so no
            // entry is kept for it.
            if (tint.HasValue && tint.Value == Color.white)
                tint = null;
            Entry entry = EntryOf(mover, tint != null);
            if (entry != null)
            {
                entry.Tint = tint;
                Compact(mover, entry);
            }
            // An enemy's mesh is rebuilt so the new tint shows.
            if (mover is NelEnemy enemy && enemy.Anm != null)
                enemy.Anm.need_fine_mesh = true;
        }

        /// <summary>True for the player mover, which lives across maps.</summary>
        private static bool SpansMaps(M2Mover mover) => mover is M2MoverPr;

        /// <summary>
        /// With create false a missing mover yields null. A new entry is bound to the mover's map,
        /// or to the current map when the mover has none, except for the player mover.
        /// </summary>
        private static Entry EntryOf(M2Mover mover, bool create)
        {
            if (entries.TryGetValue(mover, out Entry entry))
                return entry;
            if (!create)
                return null;
            entry = new Entry { Map = SpansMaps(mover) ? null : (mover.Mp ?? CLAPI.Game.World.CurrentMap) };
            entries[mover] = entry;
            return entry;
        }

        /// <summary>
        /// Removes the entry once every override is empty, which keeps the entries.Count == 0 fast
        /// paths in the other methods valid.
        /// </summary>
        private static void Compact(M2Mover mover, Entry entry)
        {
            if (entry.Faction == null && entry.Tint == null && entry.Aura == null && entry.OriginalSearch == null)
                entries.Remove(mover);
        }

        /// <summary>
        /// Keeps an enemy's target search in step with its faction: while it has a stored faction the search is
        /// replaced with the faction-aware one, otherwise the original search (or the default one) is restored.
        /// </summary>
        internal static void RefreshSearch(M2Mover mover)
        {
            // Only NelEnemy movers have a search to swap; other movers are ignored.
            if (!(mover is NelEnemy enemy))
                return;
            NAI ai = enemy.getAI();
            if (ai == null)
                return;
            if (TryGetFaction(mover, out string faction))
            {
                Entry entry = entries[mover];
                // The original is saved only once and never as one of this class's own delegates,
                // so repeated SetFaction calls cannot overwrite the saved search with
                // FindHostileTarget.
                if (entry.OriginalSearch == null && ai.FD_SearchPlayer != null && !IsOwnSearch(ai.FD_SearchPlayer))
                    entry.OriginalSearch = ai.FD_SearchPlayer;
                ai.FD_SearchPlayer = FindHostileTarget;
                return;
            }
            // Clearing path: take back the saved search and let Compact drop the entry if nothing
            // else remains in it.
            NAI.FnSearchPlayer restore = null;
            if (entries.TryGetValue(mover, out Entry stored))
            {
                restore = stored.OriginalSearch;
                stored.OriginalSearch = null;
                Compact(mover, stored);
            }
            // The search is changed only while this class's delegate is installed, so a search
            // assigned by other code is left as it is; SearchPlayerDefault is used when nothing
            // was saved.
            if (IsOwnSearch(ai.FD_SearchPlayer))
                ai.FD_SearchPlayer = restore ?? new NAI.FnSearchPlayer(ai.SearchPlayerDefault);
        }

        /// <summary>
        /// Matches any delegate whose method is declared in AiFactions, such as FindHostileTarget.
        /// </summary>
        private static bool IsOwnSearch(NAI.FnSearchPlayer search)
            => search != null && search.Method.DeclaringType == typeof(AiFactions);

        /// <summary>
        /// Faction-aware target search: the nearest attackable mover whose faction is Hostile to the searching
        /// enemy's faction; otherwise the current aim while it is still hostile.
        /// </summary>
        internal static M2Attackable FindHostileTarget(NelEnemy En, float fix_awake_length)
        {
            Map2d mp = En.Mp;
            NAI ai = En.getAI();
            if (mp == null || ai == null)
                return null;
            string faction = Of(En);
            M2Attackable aim = ai.AimPr;
            // The current aim is kept only while it is alive and its faction is still Hostile to
            // the searcher's faction.
            bool aimHostile = aim != null && !aim.destructed && RelationOf(faction, Of(aim)) == AIFactionRelation.Hostile;
            // With an awake length of zero no movers are scanned and only a hostile current aim is
            // returned.
            if (ai.awake_length == 0f)
                return aimHostile ? aim : null;
            M2Attackable result = null;
            // Candidates must score below 1000 on getSeachPrPow, and the lowest score wins; on a
            // tie the earlier mover in map order stays.
            float best = 1000f;
            int count = mp.count_movers;
            for (int i = 0; i < count; i++)
            {
                M2Mover mover = mp.getMv(i);
                if (mover == null || mover == En)
                    continue;
                if (!(mover is M2Attackable) || mover.destructed)
                    continue;
                M2Attackable target = (M2Attackable)mover;
                if (RelationOf(faction, Of(target)) != AIFactionRelation.Hostile)
                    continue;
                float v = NAI.getSeachPrPow(En, target, fix_awake_length, 2f, 2.5f, 2f, 4f);
                if (v < best)
                {
                    best = v;
                    result = target;
                }
            }
            if (result != null)
                return result;
            // When no candidate scored, the hostile aim is kept only for event enemies or while
            // is_active_border is set; otherwise null is returned.
            if (!En.event_enemy_flag && !ai.is_active_border)
                return null;
            return aimHostile ? aim : null;
        }

        /// <summary>
        /// True when an attack must be blocked: the caster or the target has a stored faction and the relation
        /// of their factions is not Hostile.
        /// </summary>
        internal static bool Vetoes(M2Mover caster, M2Attackable target)
        {
            // Without any entries, or when a mover targets itself, nothing is vetoed.
            if (entries.Count == 0 || caster == null || ReferenceEquals(caster, target))
                return false;
            bool casterFlagged = TryGetFaction(caster, out string casterFaction);
            bool targetFlagged = TryGetFaction(target, out string targetFaction);
            // If neither side has a stored faction, the game's own rules decide.
            if (!casterFlagged && !targetFlagged)
                return false;
            // Example: a caster stored as "guard" with no relations set hitting a NelEnemy gives
            // Neutral, so the attack is blocked.
            return RelationOf(Of(caster), Of(target)) != AIFactionRelation.Hostile;
        }

        /// <summary>Sides a faction is hostile to: bit 0 the enemy faction, bit 1 the player faction.</summary>
        internal static int SideBits(string faction)
        {
            // Example: "player" gives 1 (hostile to enemy), "enemy" gives 2, "neutral" gives 0.
            int bits = 0;
            if (RelationOf(faction, Enemy) == AIFactionRelation.Hostile)
                bits |= 1;
            if (RelationOf(faction, Player) == AIFactionRelation.Hostile)
                bits |= 2;
            return bits;
        }

        /// <summary>True when the first mover's faction is hostile to the second mover's faction.</summary>
        internal static bool IsHostile(M2Mover from, M2Mover to)
            => from != null && to != null && RelationOf(Of(from), Of(to)) == AIFactionRelation.Hostile;

        /// <summary>Multiplies a color per channel, alpha included.</summary>
        internal static Color32 Tinted(Color32 c, Color t)
            => new Color32(MulByte(c.r, t.r), MulByte(c.g, t.g), MulByte(c.b, t.b), MulByte(c.a, t.a));

        /// <summary>
        /// Rounded and then clamped, e.g. 200 × 0.6 = 120, while 200 × 1.5 = 300 is clamped to 255.
        /// </summary>
        private static byte MulByte(byte v, float f)
            => (byte)Mathf.Clamp(Mathf.RoundToInt(v * f), 0, 255);
    }
}
