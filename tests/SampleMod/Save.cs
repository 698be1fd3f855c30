/*
 * The sample mod's save data: one [CLSaveData] class the loader keeps beside the game's save, and
 * a console command that reads and changes it through CLAPI.Save.
 */
using System.Collections.Generic;
using CradleLoader;
using CradleLoader.DevConsole;
using CradleLoader.Save;
using UnityEngine;

namespace SampleMod
{
    [CLSaveData("sample.progress")]
    public class SampleSave
    {
        public int Coins;
        public string Note;
        public Vector2 Spot;
        public List<string> Visited = new List<string>();

        /// <summary>sample_save [coins note]: sets the values (and notes the current map), then shows them.</summary>
        [CLCommand("sample_save", Description = "Shows the sample save data, or sets its coins and note.")]
        private static string Show(int? coins = null, string note = null)
        {
            SampleSave save = CLAPI.Save.Get<SampleSave>();
            if (coins.HasValue)
            {
                save.Coins = coins.Value;
                save.Note = note;
                save.Spot = new Vector2(coins.Value, 0.5f);
                save.Visited.Add(CLAPI.Game.World.CurrentMap?.key);
            }
            return $"{save.Coins} {save.Note} {save.Spot.x:0.0},{save.Spot.y:0.0} [{string.Join(",", save.Visited)}]";
        }
    }
}
