/*
 * One cast of a custom magic, handed to its spell script: the game's MagicItem and its caster, the
 * world services seeded for this cast, the waits, which MagicModule settles frame by frame, and the
 * images of its mod's Res/ folder, one that can't be loaded giving a MagicResourceException.
 * Cancellation fires when the cast ends (its item killed or reused) or the world ends; a wait
 * pending then ends in an OperationCanceledException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CradleLoader.Magic.Definitions;
using CradleLoader.Res;
using nel;
using UnityEngine;

namespace CradleLoader.Magic.Runtime
{
	public sealed class MagicCast
	{
		private readonly CancellationTokenSource cancellation = new CancellationTokenSource();

		/// <summary>The item's id at the cast; the game reuses items, so another id means it ended.</summary>
		private readonly int itemId;

		private readonly ModResources resources;

		internal MagicCast(MagicDefinition definition, MagicItem item, int seed, ModResources resources)
		{
			Definition = definition;
			this.resources = resources;
			Item = item;
			itemId = item.id;
			World = new MagicWorldServices(seed);
		}

		public MagicDefinition Definition { get; }

		public MagicItem Item { get; }

		public M2MagicCaster Caster => Item.Caster;

		public MagicWorldServices World { get; }

		public CancellationToken Cancellation => cancellation.Token;

		internal bool ItemEnded => Item.killed || Item.id != itemId;

		/// <summary>Resumes on the next frame.</summary>
		public ValueTask NextTick() => Wait(MagicWaitKind.NextTick, 0f, null);

		/// <summary>Resumes once <paramref name="frames"/> more frames have passed.</summary>
		public ValueTask Frames(float frames) => Wait(MagicWaitKind.Frames, MagicModule.Clock.ElapsedFrames + frames, null);

		/// <summary>Resumes on the first frame <paramref name="predicate"/> is true; its throw ends the wait with it.</summary>
		public ValueTask Until(Func<bool> predicate) => Wait(MagicWaitKind.Predicate, 0f, predicate);

		/// <summary>The image at <paramref name="path"/> under the mod's Res/ folder.</summary>
		public IResourceLease<Texture2D> Texture(string path)
		{
			try { return resources.Texture(path); }
			catch (Exception e) { throw new MagicResourceException("Magic '" + Definition.Id + "' could not load its resource '" + path + "': " + e.Message, e); }
		}

		internal void Cancel() => cancellation.Cancel();

		private ValueTask Wait(MagicWaitKind kind, float targetFrames, Func<bool> predicate)
		{
			var waiter = new MagicWaiter(kind, targetFrames, predicate, cancellation.Token);
			MagicModule.Enqueue(waiter);
			return waiter.Task;
		}
	}
}
