/*
 * One callback channel: the handler list behind one CLAPI.Game.Callbacks event. Add appends,
 * AddEarly puts a loader handler ahead of the ordinary ones, Remove drops the last match. The
 * list is replaced rather than changed, so a handler added or removed while the channel publishes
 * takes effect from the next publication. Publish runs every handler at once, in order; it builds
 * the arguments only when someone listens, and a handler's exception is reported through
 * CallbackRuntime.Invoke without stopping the handlers after it.
 */
using System;
using CradleLoader.Infra;

namespace CradleLoader.API.Events
{
	/// <summary>The subscribers of one game callback and their synchronous dispatch.</summary>
	internal sealed class GameCallbackChannel<TArgs> where TArgs : EventArgs
	{
		private readonly string label;
		private EventHandler<TArgs>[] handlers = Array.Empty<EventHandler<TArgs>>();
		/// <summary>How many handlers at the front of the list were added through AddEarly.</summary>
		private int early;

		internal GameCallbackChannel(string name)
		{
			label = name + " callback";
		}

		internal bool HasSubscribers => handlers.Length > 0;

		/// <summary>Adds a handler after every one already added; null is ignored, as for events.</summary>
		internal void Add(EventHandler<TArgs> handler)
		{
			if (handler != null) handlers = Insert(handlers.Length, handler);
		}

		/// <summary>
		/// Adds a handler that runs before every ordinary one, after the early ones added before it.
		/// </summary>
		internal void AddEarly(EventHandler<TArgs> handler)
		{
			if (handler == null) return;
			handlers = Insert(early, handler);
			early++;
		}

		/// <summary>Removes the last occurrence of the handler; an unknown handler is ignored.</summary>
		internal void Remove(EventHandler<TArgs> handler)
		{
			if (handler == null) return;
			int index = Array.LastIndexOf(handlers, handler);
			if (index < 0) return;
			EventHandler<TArgs>[] next = new EventHandler<TArgs>[handlers.Length - 1];
			Array.Copy(handlers, 0, next, 0, index);
			Array.Copy(handlers, index + 1, next, index, next.Length - index);
			handlers = next;
			if (index < early) early--;
		}

		/// <summary>
		/// Raises the callback now. <paramref name="create"/> runs once, and only when there is a
		/// subscriber; every handler receives the same arguments with a null sender.
		/// </summary>
		internal void Publish(Func<TArgs> create)
		{
			EventHandler<TArgs>[] current = handlers;
			if (current.Length == 0) return;
			TArgs args = create();
			foreach (EventHandler<TArgs> handler in current)
			{
				CallbackRuntime.Invoke(handler, null, args, label);
			}
		}

		private EventHandler<TArgs>[] Insert(int index, EventHandler<TArgs> handler)
		{
			EventHandler<TArgs>[] next = new EventHandler<TArgs>[handlers.Length + 1];
			Array.Copy(handlers, 0, next, 0, index);
			next[index] = handler;
			Array.Copy(handlers, index, next, index + 1, handlers.Length - index);
			return next;
		}
	}
}
