/*
 * The sample mod's entry class. Each area of the tests adds the classes its jobs read (commands,
 * settings, save data, maps, behaviours…) in a file of its own beside this one.
 */
using CradleLoader.Loader;

namespace SampleMod
{
    public class SampleMod : CLMod
    {
        /// <summary>How many times the loader called OnDataLoaded.</summary>
        public static int DataLoadedCalls;

        protected override void OnDataLoaded()
        {
            DataLoadedCalls++;
            Logger.LogInfo("sample: data loaded");
        }
    }
}
