/*
 * Carries decoded WAV audio as float samples with their channel count and sample rate, stored as
 * given without checks.
 */
namespace CradleLoader.Res.Loaders
{
    /// <summary>
    /// Samples plus the fmt parameters needed to build a clip.
    /// </summary>
    internal readonly struct WavData
    {
        internal WavData(float[] samples, int sampleCount, int channels, int sampleRate)
        {
            Samples = samples;
            SampleCount = sampleCount;
            Channels = channels;
            SampleRate = sampleRate;
        }

        /// <summary>
        /// The array is held by reference, so every copy of the struct shares it.
        /// </summary>
        internal float[] Samples { get; }
        internal int SampleCount { get; }  // per channel, matching AudioClip.samples
        internal int Channels { get; }
        internal int SampleRate { get; }
    }
}
