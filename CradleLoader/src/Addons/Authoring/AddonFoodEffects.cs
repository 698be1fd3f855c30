/*
 * Reads the effect list of a food or cooking entry: "NAME=percent" segments joined by ';', such
 * as "HP_REGEN=40;ATK=-10". Names are the game's recipe effect names and are checked only for
 * their shape here; the food adapter resolves them when the food is installed.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace CradleLoader.Addons.Authoring;

public static class AddonFoodEffects
{
    private static readonly Regex EffectName = new("^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Blank text is valid and gives an empty list, and blank segments are skipped. The given
    /// order is kept and a name may repeat. A bad segment fails the whole text, leaves effects
    /// empty and names the segment in error.
    /// </summary>
    public static bool TryParse(string text, out List<KeyValuePair<string, int>> effects, out string error)
    {
        effects = new List<KeyValuePair<string, int>>();
        error = string.Empty;
        List<KeyValuePair<string, int>> parsed = new();
        foreach (string raw in (text ?? string.Empty).Split(';'))
        {
            string segment = raw.Trim();
            if (segment.Length == 0)
            {
                continue;
            }
            int split = segment.IndexOf('=');
            string name = split < 0 ? segment : segment.Substring(0, split).Trim();
            if (split < 0 || !EffectName.IsMatch(name)
                || !int.TryParse(segment.Substring(split + 1).Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int value))
            {
                error = "Effect '" + segment + "': use NAME=percent, e.g. HP_REGEN=40.";
                return false;
            }
            parsed.Add(new KeyValuePair<string, int>(name, value));
        }
        effects = parsed;
        return true;
    }
}
