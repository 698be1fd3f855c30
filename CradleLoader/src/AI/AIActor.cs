/*
 * One character under AI control: its body, the behavior runtime that drives it, its target and
 * the replace rule that put it there. AIActorRegistry makes one per controlled mover and steps it
 * once per AI pass; a step ticks the runtime with the pass's game time. Attaching a behavior hands
 * the body's movement to it, and detaching or disabling aborts the tree and gives the movement
 * back, so the native AI takes over again. Once the registry releases the actor (detach, despawn
 * or map change), the calls that act on it throw InvalidAIInstanceException.
 */
using System.Collections.Generic;
using CradleLoader.API;
using m2d;
using UnityEngine;

namespace CradleLoader.AI
{
    /// <summary>A character driven by a behavior tree.</summary>
    public class AIActor
    {
        /// <summary>The game runs its logic at 60 steps a second, scaled by the mover's time scale.</summary>
        private const float StepsPerSecond = 60f;

        private BehaviorRuntime runtime;
        private IReadOnlyDictionary<string, object> overrides;
        private bool enabled;
        private bool released;
        private M2Attackable target;
        private long lastPass = -1;
        private NodeStatus? lastStatus;

        internal AIActor(IAiBody body, string kind, string source)
        {
            Body = body;
            DebugKind = kind;
            this.source = source;
        }

        private readonly string source;

        internal IAiBody Body { get; }

        public string Key => Body.Key;

        /// <summary>False once released by the registry or once the mover or its map is gone.</summary>
        public bool IsValid => !released && Body.IsValid;

        public float X => Body.X;
        public float Y => Body.Y;
        public float VelocityX => Body.VelocityX;
        public float VelocityY => Body.VelocityY;
        public int Hp => Body.Hp;
        public int MaxHp => Body.MaxHp;
        public GameFacing Facing => Body.IsRight ? GameFacing.Right : GameFacing.Left;
        public string Faction => AiFactions.Of(Body.Mover);

        /// <summary>The controlled character itself.</summary>
        public M2Mover Character => Body.Mover;

        /// <summary>Null once the target is destructed.</summary>
        public M2Attackable Target => target != null && !target.destructed ? target : null;

        public string BehaviorId => runtime?.BehaviorId;
        public bool IsBehaviorEnabled => runtime != null && enabled;

        /// <summary>The replace rule whose behavior this actor runs; null when attached otherwise.</summary>
        public AIReplaceRule ReplaceRule { get; internal set; }

        internal BehaviorRuntime DebugRuntime => runtime;
        internal string DebugKind { get; }
        internal string DebugSource => ReplaceRule != null ? "rule " + ReplaceRule.Owner : source;
        internal string DebugState => runtime == null ? "no behavior" : !enabled ? "disabled" : lastStatus?.ToString() ?? "attached";

        /// <summary>Accepts a living target on this actor's map; false otherwise, leaving the old target.</summary>
        public bool SetTarget(M2Attackable target)
        {
            Live(nameof(SetTarget));
            if (target == null || target.destructed || !target.is_alive || target.Mp != Body.Mover.Mp)
                return false;
            this.target = target;
            return true;
        }

        public void ClearTarget()
        {
            Live(nameof(ClearTarget));
            target = null;
        }

        public bool IsHostileTo(M2Attackable other) => AiFactions.IsHostile(Body.Mover, other);

        public void SetVelocity(Vector2 velocity)
        {
            Live(nameof(SetVelocity));
            Body.SetVelocity(velocity.x, velocity.y);
        }

        public void SetFacing(GameFacing facing, bool forceSprite)
        {
            Live(nameof(SetFacing));
            Body.SetFacing(facing == GameFacing.Right, forceSprite);
        }

        /// <summary>Hits the target directly; a body that is no combat character deals nothing.</summary>
        public int HitTarget(M2Attackable other, int damage, float burstVx, float burstVy)
        {
            Live(nameof(HitTarget));
            return Body.Attackable == null ? 0 : AiHit.Apply(Body.Attackable, other, damage, burstVx, burstVy);
        }

        /// <summary>Casts a magic by its id; null when nothing was cast.</summary>
        public nel.MagicItem CastMagicItem(string magicId)
        {
            Live(nameof(CastMagicItem));
            return Body.Attackable == null ? null : AiMagic.Cast(Body.Attackable, magicId);
        }

        /// <summary>
        /// Runs a loaded behavior with parameter overrides; false when it is not loaded or an
        /// override is refused, and the old behavior then keeps running.
        /// </summary>
        public bool AttachBehavior(string behaviorId, IReadOnlyDictionary<string, object> parameters)
        {
            Live(nameof(AttachBehavior));
            if (!BehaviorRepository.TryCreate(behaviorId, this, parameters, out var created))
                return false;
            runtime?.Abort(AbortReason.Reloaded);
            runtime = created;
            overrides = parameters;
            enabled = true;
            lastStatus = null;
            Body.SetMovementControlled(true);
            return true;
        }

        public void DetachBehavior()
        {
            Live(nameof(DetachBehavior));
            Stop();
        }

        /// <summary>
        /// Rebuilds the runtime from the behavior as loaded now, with the same overrides; the old
        /// runtime stays when the new one cannot be made or another behavior runs.
        /// </summary>
        public void ReloadBehavior(string behaviorId)
        {
            if (!IsValid || runtime == null || runtime.BehaviorId != behaviorId)
                return;
            if (!BehaviorRepository.TryCreate(behaviorId, this, overrides, out var created))
                return;
            runtime.Abort(AbortReason.Reloaded);
            runtime = created;
            lastStatus = null;
        }

        /// <summary>Pauses or resumes the behavior; while paused the native AI drives the character.</summary>
        public void SetBehaviorEnabled(bool on)
        {
            Live(nameof(SetBehaviorEnabled));
            if (runtime == null || on == enabled)
                return;
            enabled = on;
            if (!on)
                runtime.Abort(AbortReason.Detached);
            Body.SetMovementControlled(on);
        }

        /// <summary>Ticks the behavior once per AI pass; a tree that throws is reported and paused.</summary>
        internal void Step(long pass)
        {
            if (pass == lastPass || !IsBehaviorEnabled || !IsValid)
                return;
            lastPass = pass;
            try
            {
                lastStatus = runtime.Tick(Body.StepTS / StepsPerSecond);
            }
            catch (System.Exception ex)
            {
                CLAPI.Errors.Report(ex, "Running behavior '" + runtime.BehaviorId + "' on '" + Key + "'");
                SetBehaviorEnabled(false);
            }
        }

        /// <summary>Called by the registry when it lets the actor go.</summary>
        internal void Release()
        {
            if (released)
                return;
            if (Body.IsValid)
                Stop();
            released = true;
        }

        private void Stop()
        {
            runtime?.Abort(AbortReason.Detached);
            runtime = null;
            overrides = null;
            enabled = false;
            lastStatus = null;
            Body.SetMovementControlled(false);
        }

        private void Live(string what)
        {
            if (!IsValid)
                throw new InvalidAIInstanceException(GetType().Name + "." + what + " on '" + Key + "'");
        }
    }

    /// <summary>An actor on an NPC body, with the faction it has unless one is set on it.</summary>
    public sealed class AINpc : AIActor
    {
        private readonly System.Action despawn;
        private readonly System.Action<bool> setVisible;

        internal AINpc(IAiBody body, string kind, string source, string defaultFaction,
            System.Action despawn = null, System.Action<bool> setVisible = null) : base(body, kind, source)
        {
            DefaultFaction = defaultFaction;
            this.despawn = despawn;
            this.setVisible = setVisible;
        }

        public string DefaultFaction { get; }

        /// <summary>NPC bodies start hidden; this shows or hides them.</summary>
        public void SetVisible(bool visible)
        {
            if (!IsValid)
                throw new InvalidAIInstanceException("AINpc.SetVisible on '" + Key + "'");
            if (setVisible != null)
                setVisible(visible);
            else
                NpcBodyVisibility.Set(Body.Mover, visible);
        }

        /// <summary>Releases the actor and removes its body; a body the loader did not spawn stays.</summary>
        public void Despawn()
        {
            if (!IsValid)
                throw new InvalidAIInstanceException("AINpc.Despawn on '" + Key + "'");
            AIActorRegistry.Detach(Body.Mover);
            despawn?.Invoke();
        }
    }
}
