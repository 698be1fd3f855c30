/*
 * Keeps the title's top category row centred once the loader has added buttons to it: the row's
 * buttons are moved together so that the first and the last sit the same distance either side of
 * the row's centre. A row that is already centred is left alone, so the per-frame call costs
 * nothing after the first.
 */
using nel.title;
using UnityEngine;

namespace CradleLoader.Title
{
	/// <summary>
	/// Layout fixes for the title's main menu.
	/// </summary>
	internal static class TitleMenuLayout
	{
		// Less than this many pixels off centre counts as centred.
		private const float Tolerance = 0.5f;

		internal static void CenterTopRow(SceneTitleTemp scene)
		{
			var row = scene?.RTopCateg;
			if (row == null || row.Length == 0)
				return;
			var first = row.Get(0);
			var last = row.Get(row.Length - 1);
			if (first == null || last == null)
				return;
			// Example: buttons at -300 … 500 are off by 100, so every button moves 100 left.
			var shift = (first.transform.localPosition.x + last.transform.localPosition.x) / 2f;
			if (Mathf.Abs(shift) < Tolerance)
				return;
			for (var i = 0; i < row.Length; i++)
			{
				var button = row.Get(i);
				if (button == null)
					continue;
				var position = button.transform.localPosition;
				position.x -= shift;
				button.transform.localPosition = position;
			}
		}
	}
}
