/*
 * Turns farming-skill values into page text: a fraction becomes an invariant-culture percentage,
 * and a perk name gets a coloured unlocked or required-level note.
 */
using System.Globalization;

namespace ZalraRia.Wildroot
{
    /// <summary>Shared formatting for the farming skill page.</summary>
    public static class FarmingPage
    {
        public const string UnlockedColour = "#9BD46A";
        public const string LockedColour = "#A08E74";

        /// <summary>
        /// At most one decimal place and no trailing zero, so 0.257 gives "25.7%" and 0.25 gives
        /// "25%".
        /// </summary>
        public static string Percent(float share)
        {
            return (share * 100f).ToString("0.#", CultureInfo.InvariantCulture) + "%";
        }

        public static string PerkLine(string name, int perkLevel, float level, string unlocked, string atLevel)
        {
            // A requirement above the level cap of 100 gives null, so that perk gets no line; zero
            // or below gives the bare name. The atLevel text takes the perk level as {0}.
            if (perkLevel > FarmingPerks.MaxLevel)
                return null;
            if (perkLevel <= 0)
                return name;
            return level >= perkLevel
                ? name + "  <color=" + UnlockedColour + ">" + unlocked + "</color>"
                : name + "  <color=" + LockedColour + ">"
                  + string.Format(CultureInfo.InvariantCulture, atLevel, perkLevel) + "</color>";
        }
    }
}
