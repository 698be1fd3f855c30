/*
 * The AI in the stand-in world (LiveGame.EnterWorld): behaviours driving enemies in the AI pass,
 * replace rules, factions, allies and NPC bodies, through CLAPI.AI and the game's own calls.
 */
using System;
using System.IO;
using System.Linq;
using CradleLoader.AI;
using CradleLoader.API;
using m2d;
using nel;
using UnityEngine;
using XX;
using Xunit;

namespace CradleLoader.Tests.Ai
{
    /// <summary>
    /// Shares the live game with the other "live game" classes. Every enemy and rule made here is
    /// removed or disposed in finally blocks.
    /// </summary>
    [Collection("live game")]
    public class AiWorldTests
    {
        /// <summary>
        /// Counts enemies made by this class over the whole run and is never reset, so keys "_ai1",
        /// "_ai2" and so on stay unique. The replace-rule test filters on the "_ai" part.
        /// </summary>
        private static int made;
        private readonly LiveGame game;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test here begins by entering the
        /// world.
        /// </summary>
        public AiWorldTests(LiveGame game)
        {
            this.game = game;
            game.EnterWorld();
        }

        private static PR Player => GameBinding.Player;

        /// <summary>An enemy appearing on the current map as the game's own map opening makes them, dx from the player.</summary>
        internal static NelEnemy Enemy(float dx, string kind = "slime")
        {
            var map = GameBinding.CurrentMap;
            // The key is the kind's default plus "_ai" and the next count.
            var enemy = NDAT.createByKey(map, kind, "_ai" + ++made);
            // Fixed at 30 hp so tests can read damage as an exact difference.
            enemy.maxhp = enemy.hp = 30;
            enemy.appear(map, NDAT.OData[kind]);
            // Moved dx along x from the player, at the player's y.
            enemy.setTo(Player.x + dx, Player.y);
            return enemy;
        }

        /// <summary>
        /// Each mover's AI actor is detached from the registry before the mover itself is
        /// destructed.
        /// </summary>
        internal static void Remove(params M2Mover[] movers)
        {
            foreach (var mover in movers)
            {
                AIActorRegistry.Detach(mover);
                mover.destruct();
            }
        }

        /// <summary>
        /// While the sample.guard behaviour runs, the enemy targets the player, walks toward them,
        /// strikes for 7 and casts BOMB_MAGIC. The native AI's aim stays null. After detaching, the
        /// native AI aims at the player again.
        /// </summary>
        [Fact]
        public void AttachedBehaviourMovesTargetsStrikesAndCastsWhileTheNativeAiWaits()
        {
            var enemy = Enemy(5f);
            // The magic count taken here lets the cast check skip magics that existed before the
            // test.
            int hp = Player.hp, casts = GameBinding.NelM2D.MGC.AMg.Count;
            var nai = enemy.getAI();
            try
            {
                var actor = AIActorRegistry.Attach(enemy);
                Assert.True(actor.AttachBehavior("sample.guard", null));
                // Clears the native aim so the later null check shows the native AI did not pick a
                // target while the behaviour ran.
                nai.AimPr = null;
                game.Frames(2);
                Assert.Same(Player, actor.Target);
                // The enemy started 5 along x from the player, so a smaller x means it moved
                // toward them.
                Assert.True(enemy.x < Player.x + 5f);
                game.Until(() => Player.hp < hp, "the guard's strike");
                Assert.Equal(hp - 7, Player.hp);
                Assert.Contains(GameBinding.NelM2D.MGC.AMg.Skip(casts), m => m.Caster == enemy && m.kind == MGKIND.BOMB_MAGIC);
                Assert.Null(nai.AimPr);

                actor.DetachBehavior();
                game.Frames(1);
                Assert.Same(Player, nai.AimPr);
            }
            finally
            {
                // Puts the player's hp back, since later tests measure damage from it.
                Player.hp = hp;
                Remove(enemy);
            }
        }

        /// <summary>
        /// Rewrites a behaviour file and reloads only it. Both the actor running it directly and
        /// the actor reaching it as a sub-tree of test.outer get new runtimes. The nested actor
        /// keeps its behaviour id.
        /// </summary>
        [Fact]
        public void ReloadGivesActorsRunningTheBehaviourOrUsingItThroughASubTreeItsNewVersion()
        {
            // Writes .cai files under the game root; Waiting builds a tree whose root is a Wait
            // node. outer.cai uses test.inner as a sub-tree.
            var inner = Cai.Write(game.Root, "picked/inner.cai", Cai.Waiting("test.inner"));
            Cai.Write(game.Root, "picked/outer.cai", Cai.Waiting("test.outer", subTree: "test.inner"));
            Assert.Equal("Reloaded 2 .cai files.", game.Console("ai reload"));
            var first = Enemy(30f);
            var second = Enemy(35f);
            try
            {
                var direct = AIActorRegistry.Attach(first);
                var nested = AIActorRegistry.Attach(second);
                Assert.True(direct.AttachBehavior("test.inner", null) && nested.AttachBehavior("test.outer", null));
                // Keeps the current runtime objects so NotSame can show that the reload replaced
                // them.
                var (directBefore, nestedBefore) = (direct.DebugRuntime, nested.DebugRuntime);
                Assert.Equal("Wait", direct.DebugRuntime.Root.TypeName);

                // Giving inner a sub-tree changes its root from Wait to Sequence.
                File.WriteAllText(inner, Cai.Waiting("test.inner", subTree: "cl.helper_combat"));
                // "ai reload inner" reloads just the matching file, so the reply counts 1.
                Assert.Equal("Reloaded 1 .cai file.", game.Console("ai reload inner"));
                Assert.NotSame(directBefore, direct.DebugRuntime);
                Assert.Equal("Sequence", direct.DebugRuntime.Root.TypeName);
                Assert.NotSame(nestedBefore, nested.DebugRuntime);
                Assert.Equal("test.outer", nested.BehaviorId);
            }
            finally
            {
                // Deletes the whole "picked" directory so later reloads do not find this test's
                // behaviours.
                Directory.Delete(Path.GetDirectoryName(inner), true);
                Remove(first, second);
            }
        }

        /// <summary>
        /// Draws the dev console's AI tab and reads its labels: the replace rule row, the faction
        /// list and relation, the map's actor count, the selected actor's live tree, and the Detach
        /// button.
        /// </summary>
        [Fact]
        public void DebugTabShowsRulesFactionsActorsAndTheSelectedActorsLiveTree()
        {
            // Clicks the control with that label, gives the GUI two frames to redraw, and returns
            // what was drawn.
            string[] Drawn(string click)
            {
                GUI.Click(click);
                game.Frames(2);
                return GUI.DrawnLabels.ToArray();
            }
            CLAPI.AI.Factions.Define("test.watch");
            CLAPI.AI.Factions.SetRelation("test.watch", "enemy", AIFactionRelation.Friendly);
            var enemy = Enemy(30f);
            // The rule matches only this enemy's unique key, at priority 3, and is disposed when
            // the test ends. matched=1 in its row counts the one enemy already present.
            using var rule = CLAPI.AI.ReplaceEnemy(enemy.key, "sample.guard", options: new AIReplaceOptions { Priority = 3 });
            Tests.DevConsole.ConsoleWindowTests.SetConsoleEnabled(true);
            try
            {
                Tests.DevConsole.ConsoleWindowTests.PressHotkey(game);
                var tab = Drawn("AI");
                Assert.Contains($"enemy  {enemy.key}  ->  sample.guard  owner=CradleLoader.Tests  priority=3  matched=1", tab);
                Assert.Contains(tab, l => l.StartsWith("Factions: player, enemy, neutral") && l.Contains("test.watch"));
                // Either order of the two faction names is accepted for the relation line.
                Assert.Contains(tab, l => l == "enemy - test.watch: Friendly" || l == "test.watch - enemy: Friendly");
                Assert.Contains($"Map: {GameBinding.CurrentMap.key}    Actors on this map: {AIActorRegistry.GetActors(GameBinding.CurrentMap).Count}", tab);
                Assert.Contains(enemy.key, tab);

                // Clicking the actor's row (the only row here) selects it; its tree shows each node's last status.
                tab = Drawn("");
                Assert.Contains("Selected actor", tab);
                Assert.Contains(tab, l => l.StartsWith("Tick "));
                Assert.Contains("Sequence  root", tab);
                Assert.Contains("NativeFindTarget  find", tab);
                Assert.Contains("R", tab);

                // Detach removes the behaviour; a frame later the actor has no behaviour id and
                // the tab says so.
                tab = Drawn("Detach");
                game.Frames(1);
                Assert.Null(AIActorRegistry.Find(enemy)?.BehaviorId);
                Assert.Contains("No behavior attached.", GUI.DrawnLabels);
            }
            finally
            {
                Tests.DevConsole.ConsoleWindowTests.SetConsoleEnabled(false);
                Remove(enemy);
            }
        }

        /// <summary>
        /// Rule choice and hand-on as rules are disposed.
        /// </summary>
        [Fact]
        public void ReplaceRulesGiveTheHighestPriorityNewestBehaviourAndDisposingHandsOn()
        {
            // Limits every rule to this test's enemies, whose keys carry "_ai".
            Func<NelEnemy, bool> ours = e => e.key.Contains("_ai");
            var existing = Enemy(30f);
            // low uses the default options and so applies to the enemy already present. high and
            // tie set ApplyToExisting false, so they only take enemies made afterwards.
            var low = CLAPI.AI.ReplaceEnemy("slime", "cl-cnpc-mortal", ours, new AIReplaceOptions { Priority = 1 });
            var high = CLAPI.AI.ReplaceEnemy("slime", "cl.helper_combat", ours, new AIReplaceOptions { Priority = 5, ApplyToExisting = false });
            var tie = CLAPI.AI.ReplaceEnemy("slime", "sample.guard", ours, new AIReplaceOptions { Priority = 5, ApplyToExisting = false });
            var fresh = Enemy(40f);
            var item = new GameObject("villager").AddComponent<M2EventItem>();
            item.key = "villager";
            using var npcRule = CLAPI.AI.ReplaceNpc("villager", "cl-cnpc-mortal");
            try
            {
                Assert.Equal("cl-cnpc-mortal", AIActorRegistry.Find(existing).BehaviorId);
                // high and tie share priority 5; the newer rule, tie, wins.
                Assert.Equal("sample.guard", AIActorRegistry.Find(fresh).BehaviorId);
                Assert.Same(tie, AIActorRegistry.Find(fresh).ReplaceRule);

                // Assigning the villager to the map lets the NPC rule register it as an AINpc
                // running cl-cnpc-mortal.
                GameBinding.CurrentMap.assignMover(item);
                Assert.IsType<AINpc>(AIActorRegistry.Find(item));
                Assert.Equal("cl-cnpc-mortal", AIActorRegistry.Find(item).BehaviorId);

                // Each disposal hands the enemy to the best remaining rule: tie goes to high, high
                // to low, and low to none. existing also loses low's behaviour.
                tie.Dispose();
                Assert.Equal("cl.helper_combat", AIActorRegistry.Find(fresh).BehaviorId);
                high.Dispose();
                Assert.Equal("cl-cnpc-mortal", AIActorRegistry.Find(fresh).BehaviorId);
                low.Dispose();
                Assert.Null(AIActorRegistry.Find(fresh)?.BehaviorId);
                Assert.Null(AIActorRegistry.Find(existing)?.BehaviorId);
                // low took both existing and fresh, so it counts 2.
                Assert.Equal(2, low.Matched);
            }
            finally
            {
                // Runs the disposals again, so rules are not left live when an assertion above
                // fails before they are disposed.
                tie.Dispose(); high.Dispose(); low.Dispose();
                Remove(existing, fresh, item);
            }
        }

        /// <summary>
        /// A faction hostile to "enemy" changes what hits what. The player's ray passes the guard
        /// while the guard's ray hits the slime, the guard's native search picks the slime, and the
        /// aura tints its border.
        /// </summary>
        [Fact]
        public void FactionsDecideWhoHitsAndTargetsWhomAndColourTheirMembers()
        {
            var factions = CLAPI.AI.Factions;
            factions.Define("test.guards");
            factions.SetRelation("test.guards", "enemy", AIFactionRelation.Hostile);
            var guard = Enemy(3f);
            var slime = Enemy(4f);
            try
            {
                // Both start as plain slimes of the same side, so neither is hostile to the other.
                Assert.False(factions.IsHostile(guard, slime));
                factions.SetFaction(guard, "test.guards");
                factions.SetAura(guard, Color.red);
                Assert.True(factions.IsHostile(guard, slime));
                // No relation to the player was set for test.guards, so the guard is not hostile
                // to the player.
                Assert.False(factions.IsHostile(guard, Player));

                // The player's attack no longer hits the guard; the guard's hits the slime.
                var fromPlayer = new M2Ray { Caster = Player, Mp = GameBinding.CurrentMap, hittype = HITTYPE.EN };
                // Cast collects the movers it hits into AHitted.
                fromPlayer.Cast();
                Assert.Contains(fromPlayer.AHitted, h => h.Mv == slime);
                Assert.DoesNotContain(fromPlayer.AHitted, h => h.Mv == guard);
                var fromGuard = new M2Ray { Caster = guard, Mp = GameBinding.CurrentMap, hittype = HITTYPE.EN };
                fromGuard.Cast();
                Assert.Contains(fromGuard.AHitted, h => h.Mv == slime);
                // Of EN and PR, the guard's magic now hits only EN.
                Assert.Equal(MGHIT.EN, guard.mg_hit & (MGHIT.EN | MGHIT.PR));

                // The guard's native search now looks for the slime, not the player.
                Assert.Same(slime, guard.getAI().FD_SearchPlayer(guard, 0f));

                var border = new C32();
                new EnemyAnimatorPxl { Mv = guard }.setBorderColor(border);
                // The red aura reaches the animator's border colour as 255, 0, 0.
                Assert.Equal((255, 0, 0), (border.r, border.g, border.b));

                // A null faction returns the guard to its default side, and the native search goes
                // back to the player.
                factions.SetFaction(guard, null);
                Assert.Same(Player, guard.getAI().FD_SearchPlayer(guard, 0f));
            }
            finally
            {
                // Clears the aura the test set before the guard is removed.
                factions.SetAura(guard, null);
                Remove(guard, slime);
            }
        }

        /// <summary>
        /// Ally spawning. An unknown kind is refused by throwing. A spawn into an undefined faction
        /// gives null. A golem spawned with sample.guard joins "player" with the default tint and
        /// aura, and goes to strike the slime.
        /// </summary>
        [Fact]
        public void AllySpawnsInAFactionWithTintAuraAndABehaviourThatFightsEnemies()
        {
            var allies = CLAPI.AI.Allies;
            Assert.Throws<ArgumentException>(() => allies.Prepare("dragon"));
            Assert.True(allies.Prepare("golem"));
            // "test.nobody" is never defined, so Spawn returns null instead of an ally.
            Assert.Null(allies.Spawn("golem", new Vector2(Player.x, Player.y), null, "test.nobody"));
            var slime = Enemy(6f);
            var ally = allies.Spawn("golem", new Vector2(Player.x + 2f, Player.y), "sample.guard");
            try
            {
                Assert.StartsWith("golem_ally_", ally.Key);
                Assert.Equal("player", ally.Faction);
                Assert.Equal("sample.guard", ally.BehaviorId);
                Assert.True(AiFactions.TryGetTint(ally.Character, out var tint) && tint == AiFactions.DefaultTint);
                Assert.True(AiFactions.TryGetAura(ally.Character, out var aura) && aura == AiFactions.DefaultAura);

                game.Until(() => slime.hp < 30, "the ally's strike");
                Assert.Same(slime, ally.Target);
                // The ally spawned 2 along x from the player with the slime at 6, so a larger x
                // means it moved toward the slime.
                Assert.True(ally.X > Player.x + 2f);
            }
            finally
            {
                Remove(slime, ally.Character);
            }
        }

        [Fact]
        public void NpcBodiesSpawnHiddenWithTheirDefaultsAndReservedOrUnknownIdsAreRefused()
        {
            // Each NPC id with its expected default behaviour and faction. The two null rows have
            // neither.
            var expected = new (string Id, string Behavior, string Faction)[]
            {
                ("citycaster.default", "cl-cnpc-caster", "neutral"),
                ("citycaster.td", "cl-cnpc-caster", "neutral"),
                ("custom.basic", "cl-cnpc-mortal", "neutral"),
                ("noel.scripted", null, null),
                ("shadow.noel", null, null),
                ("sample.golem", "sample.guard", "neutral"),
            };
            var npcs = CLAPI.AI.Npcs;
            foreach (var (id, behavior, faction) in expected)
            {
                var npc = npcs.Spawn(id);
                Assert.True(npc != null, id);
                try
                {
                    Assert.Same(GameBinding.CurrentMap, npc.Character.Mp);
                    var renderers = npc.Character.gameObject.GetComponentsInChildren<Renderer>(true);
                    Assert.NotEmpty(renderers);
                    // Every renderer, inactive children included, starts disabled: bodies spawn
                    // hidden.
                    Assert.All(renderers, r => Assert.False(r.enabled));
                    Assert.Equal(behavior, npc.BehaviorId);
                    Assert.Equal(faction, npc.DefaultFaction);
                    npc.SetVisible(true);
                    Assert.All(renderers, r => Assert.True(r.enabled));
                    // A mod's body carries the character its .pxls loads into.
                    if (npc.Character is CLCnpcBody body)
                        game.Until(() => body.CharacterResource.GetPose("stand") != null, id + "'s character");
                }
                finally
                {
                    // Despawns each body even when a check fails, so one bad id leaves nothing
                    // behind.
                    npc.Despawn();
                }
            }
            // A run actor spawns once a scenario; a mod may not take a loader id; an unknown id throws.
            Assert.Null(npcs.Spawn("noel.scripted"));
            Assert.False(CnpcRegistry.TryGet("shadow.noel", out _));
            // An unknown id is refused: CanSpawn says false and Spawn throws ArgumentException.
            Assert.False(npcs.CanSpawn("sample.nothing"));
            Assert.Throws<ArgumentException>(() => npcs.Spawn("sample.nothing"));
        }
    }
}
