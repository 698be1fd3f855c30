/*
 * Answers world queries for spell scripts from the current map and game state, and supplies a
 * seeded random source. Camera and enemy queries read the current map on every call. They return
 * false, empty or null when there is no map. Both enemy lookups use one filter that keeps only
 * live, undestroyed enemies.
 */
using System;
using System.Collections.Generic;
using m2d;
using nel;
using UnityEngine;
using XX;

namespace CradleLoader.Magic.Runtime
{
	public sealed class MagicWorldServices
	{
		private readonly System.Random random;

		internal MagicWorldServices(int seed)
		{
			// A given seed always yields the same sequence of values from this instance.
			this.random = new System.Random(seed);
		}

		public int FrameCount { get { return IN.totalframe; } }

		public bool IsNight
		{
			get { return CLAPI.Game.World.IsNight; }
		}

		public float DangerLevel
		{
			get { return CLAPI.Game.World.DangerLevel; }
		}

		public float NextFloat()
		{
			return (float)this.random.NextDouble();
		}

		public float NextFloat(float min, float max)
		{
			// Scales [0,1) into [min,max). For example, min 2, max 5 and a draw of 0.5 give 3.5.
			return min + (float)this.random.NextDouble() * (max - min);
		}

		public int NextInt(int minInclusive, int maxExclusive)
		{
			return this.random.Next(minInclusive, maxExclusive);
		}

		public bool IsInCamera(Vector2 center, float width, float height, float marginPixels = 0f)
		{
			Map2d map = CLAPI.Game.World.CurrentMap;
			// Subtracts half the size to turn the center into the rectangle's corner. For example,
			// center (10,20) with size 4 by 6 gives (8,17).
			return !(map is null) && map.isinCamera(
				center.x - (width * 0.5f),
				center.y - (height * 0.5f),
				width,
				height,
				marginPixels);
		}

		public IReadOnlyList<NelEnemy> Enemies
		{
			get
			{
				// A fresh list is built on every read.
				List<NelEnemy> result = new List<NelEnemy>();
				M2Mover[] movers = CurrentMovers();
				if (movers == null)
				{
					return result;
				}

				for (int i = 0; i < movers.Length; i++)
				{
					NelEnemy enemy;
					if (TryGetLiveEnemy(movers[i], out enemy))
					{
						result.Add(enemy);
					}
				}

				return result;
			}
		}

		public NelEnemy FindNearestEnemy(Vector2 from, float maxDistance = float.PositiveInfinity)
		{
			// The negated test rejects NaN as well as negative distances.
			if (!(maxDistance >= 0f))
			{
				return null;
			}

			M2Mover[] movers = CurrentMovers();
			if (movers == null)
			{
				return null;
			}

			// Comparing squared distances avoids square roots. From (0,0), an enemy at (3,4) has
			// 25 and counts as inside a maxDistance of 5.
			float maxDistanceSquared = maxDistance * maxDistance;
			float nearestDistanceSquared = float.PositiveInfinity;
			NelEnemy nearest = null;

			for (int i = 0; i < movers.Length; i++)
			{
				NelEnemy enemy;
				if (!TryGetLiveEnemy(movers[i], out enemy))
				{
					continue;
				}

				float dx = enemy.x - from.x;
				float dy = enemy.y - from.y;
				float distanceSquared = (dx * dx) + (dy * dy);
				// Strict less-than keeps the earlier mover when two are equally near.
				if (distanceSquared <= maxDistanceSquared &&
					distanceSquared < nearestDistanceSquared)
				{
					nearest = enemy;
					nearestDistanceSquared = distanceSquared;
				}
			}

			return nearest;
		}

		private static M2Mover[] CurrentMovers()
		{
			Map2d map = CLAPI.Game.World.CurrentMap;
			return map is null ? null : map.getVectorMover();
		}

		private static bool TryGetLiveEnemy(M2Mover mover, out NelEnemy enemy)
		{
			enemy = mover as NelEnemy;
			return enemy != null && !enemy.destructed && enemy.is_alive;
		}
	}
}
