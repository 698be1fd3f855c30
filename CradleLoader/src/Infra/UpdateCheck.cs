/*
 * Runs the startup update check and holds its outcome for the notice UI. Run is a coroutine that
 * downloads a JSON manifest when update checks are enabled and compares its version with Current
 * through IsNewer and TryParseVersion. Only for a newer release does it store Latest, the optional
 * https page and the per-language notes, and then set Available. Notes later reads the stored
 * notes for a locale. All of this state is static and filled only by Run, so Latest, Notes and
 * PageUrl describe a newer release only once Available is true.
 */
using System;
using System.Collections;
using BepInEx;
using CradleLoader.Localization;
using CradleLoader.Settings;
using Newtonsoft.Json.Linq;
using UnityEngine.Networking;

namespace CradleLoader.Infra
{
    /// <summary>The startup update check: fetches the release manifest and decides whether a newer release counts.</summary>
    internal static class UpdateCheck
    {
        private const string ManifestUrl = "https://cradleloader.example/api/cradleloader/latest.json";

        internal static string Current => "1.1.0";
        internal static bool Available { get; private set; }

        /// <summary>The latest release's version, as given by the manifest.</summary>
        internal static string Latest { get; private set; }

        /// <summary>
        /// The release note for the UI locale, with an English fallback (the manifest
        /// holds four buckets: en/zh/zhTc/ja). Null when no note is published.
        /// </summary>
        /// <remarks>
        /// The locale code is the argument, or <see cref="Locales.Current"/> when it
        /// is null. A code this table has no bucket for uses the Japanese bucket.
        /// </remarks>
        internal static string Notes(string locale = null)
        {
            locale = locale ?? Locales.Current;
            string key = locale?.ToLowerInvariant();
            // A null locale with no current locale maps to "ja", as does any code other than the
            // three listed; lower-casing first means "ZH-CN" still picks "zh".
            string bucket = key switch
            {
                "zh-cn" => "zh",
                "zh-tc" => "zhTc",
                "en" => "en",
                _ => "ja",
            };
            // A missing or empty note in the chosen bucket falls back to "en"; if that is also
            // absent the result is null.
            return notesByKey.TryGetValue(bucket, out string note) && !string.IsNullOrEmpty(note)
                ? note
                : (notesByKey.TryGetValue("en", out note) && !string.IsNullOrEmpty(note) ? note : null);
        }

        /// <summary>
        /// Whether <paramref name="remote"/> is a newer version than <paramref name="local"/>.
        /// Unparseable input is never "newer".
        /// </summary>
        internal static bool IsNewer(string remote, string local) =>
            TryParseVersion(remote, out Version remoteVersion)
            && TryParseVersion(local, out Version localVersion)
            && remoteVersion > localVersion;

        /// <summary>
        /// Version strings may carry suffixes a <see cref="Version"/> will not take,
        /// such as <c>"1.3.3-dev.1"</c> or <c>"1.3.3+build"</c>. The comparison value is
        /// the numeric prefix; a string with no numeric prefix stays unparseable.
        /// </summary>
        private static bool TryParseVersion(string text, out Version version)
        {
            version = null;
            if (string.IsNullOrEmpty(text)) return false;
            // Everything from the first '-' or '+' is dropped, so "1.3.3-dev.1" and "1.3.3+build"
            // both compare as 1.3.3; Version.TryParse still rejects a lone "1" or text such as
            // "dev".
            int cut = text.IndexOfAny(new[] { '-', '+' });
            if (cut >= 0) text = text.Substring(0, cut);
            return Version.TryParse(text.Trim(), out version);
        }

        // Page the notice links to; an https page in the manifest replaces it.
        internal static string PageUrl { get; private set; }
            = "https://cradleloader.example/";

        /// <summary>
        /// Filled by Run only for a newer release; keys are the four bucket names and values are
        /// never empty.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> notesByKey =
            new System.Collections.Generic.Dictionary<string, string>();

        /// <summary>Fetches the release manifest and records a newer release with its notes.</summary>
        internal static IEnumerator Run()
        {
            // When the setting is off nothing is requested and Available stays false.
            if (!CLSettings.CheckForUpdates)
            {
                Plugin.Logger.LogInfo("[CradleLoader] Update check is off.");
                yield break;
            }
            using UnityWebRequest request = UnityWebRequest.Get(ManifestUrl);
            // A timeout, network error or HTTP error status lands in the failure branch below and
            // is logged only at info level.
            request.timeout = 10;
            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                Plugin.Logger.LogInfo($"[CradleLoader] Update check failed: {request.error}");
                yield break;
            }

            try
            {
                // Malformed JSON, or a version, page or note field that cannot be cast to a
                // string, throws and is caught below as a warning.
                JObject manifest = JObject.Parse(request.downloadHandler.text);
                string version = (string)manifest["version"];
                if (string.IsNullOrEmpty(version))
                {
                    Plugin.Logger.LogWarning("[CradleLoader] Update check: the manifest has no version.");
                    yield break;
                }

                // The version is parsed here only to give an unreadable value its own warning;
                // IsNewer parses it again.
                if (!TryParseVersion(version, out _))
                {
                    Plugin.Logger.LogWarning(
                        $"[CradleLoader] Update check: unreadable version \"{version}\" in the manifest.");
                    yield break;
                }

                if (!IsNewer(version, Current))
                {
                    Plugin.Logger.LogInfo($"[CradleLoader] Up to date ({Current}; latest {version}).");
                    yield break;
                }

                string page = (string)manifest["page"];
                // Only an https page replaces the default PageUrl; any other value is ignored.
                if (page != null && page.StartsWith("https://", StringComparison.Ordinal))
                    PageUrl = page;

                // Old notes are cleared first, and only non-empty strings under the four known
                // bucket names are kept, so other keys under notes are ignored.
                notesByKey.Clear();
                if (manifest["notes"] is JObject notes)
                {
                    foreach (string bucket in new[] { "en", "zh", "zhTc", "ja" })
                    {
                        string note = (string)notes[bucket];
                        if (!string.IsNullOrEmpty(note)) notesByKey[bucket] = note;
                    }
                }

                Latest = version;
                // Available is set after Latest and the notes, so code that checks it finds both
                // already filled.
                Available = true;
                Plugin.Logger.LogMessage($"[CradleLoader] A newer version is available: {Latest} (running {Current}).");
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning($"[CradleLoader] Update check: could not read the manifest: {ex.Message}");
            }
        }
    }
}
