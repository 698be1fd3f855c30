/*
 * Start-up of Res. Init makes the shared placeholder texture, the one named CLRes_Placeholder,
 * which stands wherever an image was asked for but could not be loaded; readers such as
 * AliceIconAtlas treat that name as "not loaded". Pump runs the background loads each frame, one
 * step after another, oldest first, until CLSettings.ResFrameBudgetMilliseconds is spent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using CradleLoader.Settings;
using UnityEngine;

namespace CradleLoader.Res.Runtime
{
    internal static class ResRuntime
    {
        internal const string PlaceholderName = "CLRes_Placeholder";

        /// <summary>A 1x1 texture named <see cref="PlaceholderName"/>; null before Init.</summary>
        internal static Texture2D Placeholder { get; private set; }

        internal static void Init()
        {
            if (Placeholder == null)
                Placeholder = new Texture2D(1, 1, TextureFormat.RGBA32, false, false) { name = PlaceholderName };
        }

        /// <summary>Loads waiting for the pump; a step returns false once its load is done.</summary>
        private static readonly Queue<Func<bool>> loads = new Queue<Func<bool>>();

        internal static void Enqueue(Func<bool> step) { loads.Enqueue(step); }

        /// <summary>
        /// At least one step runs each frame, so a budget below one step's time still makes
        /// progress. A step that throws stays queued and is stepped again next frame.
        /// </summary>
        internal static void Pump()
        {
            if (loads.Count == 0) return;
            Stopwatch clock = Stopwatch.StartNew();
            do
            {
                if (!loads.Peek()()) loads.Dequeue();
            }
            while (loads.Count > 0 && clock.Elapsed.TotalMilliseconds < CLSettings.ResFrameBudgetMilliseconds);
        }
    }
}
