/*
 * The sample mod's save data: one [CLSaveData] class the loader keeps beside the game's save.
 */
using System.Collections.Generic;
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
    }
}
