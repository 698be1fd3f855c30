/*
 * Overrides the night controller's weather with a stack of scopes, each holding a bit mask of
 * weather values. On its first scope, Begin takes over the current NightController by registering
 * temporary weather under Flag and saving the previous weather bit. It then pushes the new scope
 * and applies its mask. Pump reapplies the top mask and drops everything once GameBinding.Night
 * changes. Disposing the top scope restores the scope below it, or the saved mask when it was the
 * last.
 */
using System;
using NelWeather = nel.WeatherItem;
using m2d;
using nel;

namespace CradleLoader.API
{
    internal static class WeatherOverrideRuntime
    {
        private const string Flag = "cradleloader.weather.override";

        private sealed class Scope : IDisposable
        {
            internal Scope(int mask) => Mask = mask;
            internal int Mask { get; }
            public void Dispose()
            {
                // A scope that was already removed, including every scope cleared by EndWorld, is
                // not found, and disposing it does nothing.
                int index = Scopes.IndexOf(this);
                if (index < 0) return;
                Scopes.RemoveAt(index);
                // Removing a scope below the top leaves the top mask in force: with scopes A then
                // B, disposing A keeps B applied.
                if (index < Scopes.Count) return;

                NightController night = controller;
                if (Scopes.Count > 0) { Apply(night, Scopes[Scopes.Count - 1].Mask); return; }
                // Cleared before restoring, so unless Apply takes control again, the finally
                // releases Flag even when Apply throws.
                controller = null;
                try { Apply(night, previousMask); }
                finally { if (!IsActive(night)) night.initTemporaryWeather(Flag, -1); }
            }
        }

        private static NightController controller;
        private static readonly System.Collections.Generic.List<Scope> Scopes = new System.Collections.Generic.List<Scope>();
        private static int previousMask;

        internal static bool IsActive(NightController night) => night != null && night == controller;

        internal static bool Conflicts(GameWeather first, GameWeather second)
        {
            Validate(first); Validate(second);
            // Normal never conflicts, nor does a weather with itself; otherwise it is enough that
            // either description's conflict mask holds the other's bit.
            return first != GameWeather.Normal && second != GameWeather.Normal && first != second &&
                ((NelWeather.getDescription((NelWeather.WEATHER)first).conflict & (1 << (int)second)) != 0 ||
                 (NelWeather.getDescription((NelWeather.WEATHER)second).conflict & (1 << (int)first)) != 0);
        }

        internal static IDisposable Begin(GameWeather[] weather)
        {
            if (weather == null) throw new ArgumentNullException(nameof(weather));
            int mask = 0;
            foreach (GameWeather item in weather)
            {
                Validate(item);
                // Normal empties the mask, so only later entries count.
                if (item == GameWeather.Normal) { mask = 0; continue; }
                for (int presetBit = 1; presetBit <= 6; presetBit++)
                    if ((mask & (1 << presetBit)) != 0 && Conflicts((GameWeather)presetBit, item)) mask &= ~(1 << presetBit);
                mask |= 1 << (int)item;
            }
            NightController night = GameBinding.Night;
            // Input is validated first, so bad values throw even when no world is running; with no
            // world, null is returned.
            if (!GameSessionRuntime.IsWorldActive || night == null) return null;
            if (!IsActive(night))
            {
                // Leftover state from an earlier controller is dropped before the new one is taken
                // over.
                EndWorld();
                night.initTemporaryWeather(Flag, 0);
                previousMask = night.current_weather_bit;
                controller = night;
            }

            Scope scope = new Scope(mask);
            Scopes.Add(scope);
            try { Apply(night, mask); return scope; }
            catch { CLAPI.Errors.Guard(scope.Dispose, "restoring weather after a failed override"); throw; }
        }

        internal static void Pump()
        {
            if (controller == null) return;
            if (controller != GameBinding.Night) { EndWorld(); return; }
            Apply(controller, Scopes[Scopes.Count - 1].Mask);
        }

        internal static void EndWorld()
        {
            NightController night = controller;
            controller = null;
            Scopes.Clear();
            if (night == null) return;
            night.initTemporaryWeather(Flag, -1);
        }

        private static void Apply(NightController night, int mask)
        {
            int old = night.current_weather_bit;
            if (old == mask) return;
            WorldStateWatch.Instance.Enter();
            try
            {
                // Each preset bit that is on now but off in the new mask gets its own
                // applyWeatherDebug call, named by the WEATHER enum with a "!" prefix, before the
                // new mask is registered.
                for (int presetBit = 1; presetBit <= 6; presetBit++)
                {
                    int bit = 1 << presetBit;
                    if ((old & bit) != 0 && (mask & bit) == 0)
                        night.applyWeatherDebug("!" + ((NelWeather.WEATHER)presetBit).ToString());
                }
                night.initTemporaryWeather(Flag, mask);
            }
            finally { WorldStateWatch.Instance.Exit(); }
        }

        private static void Validate(GameWeather weather)
        {
            if (!Enum.IsDefined(typeof(GameWeather), weather)) throw new ArgumentException($"Unknown weather: {weather}.", nameof(weather));
        }
    }
}
