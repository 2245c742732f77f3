using System;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Wildroot
{
    /// <summary>The exclusive cheat grant over Wildroot's two active behaviours.</summary>
    public static class WildrootCheats
    {
        /// <summary>Grants the full radius only to accepted placement and preparation.</summary>
        public static bool Placement(
            AuthorityFacts facts,
            MischiefPolicy policy,
            string platformId,
            bool value)
        {
            if (facts == null)
                throw new ArgumentNullException(nameof(facts));
            if (policy == null)
                throw new ArgumentNullException(nameof(policy));
            // The requested value passes through only when the gate allows the unrestricted
            // category. Any refusal forces false.
            if (MischiefGate.Decide(WildrootSettings.UnrestrictedCategory, facts, policy, platformId).Allowed == false)
                return false;
            return value;
        }

        /// <summary>Growth is never a refusal: an unadmitted request keeps vanilla.</summary>
        public static bool Growth(AuthorityFacts facts, bool value)
        {
            if (facts == null)
                throw new ArgumentNullException(nameof(facts));
            // Unlike Placement, no mischief policy is consulted. The result comes from the
            // cheat-scope authority decision, the requested value and false.
            return ConfigValues.Resolve(AuthorityGate.Decide(ConfigScope.Cheat, facts, true), value, false);
        }

        /// <summary>Both cheat effects require admission, grant, and the player enable.</summary>
        public static bool Active(AuthorityFacts facts, bool enabled, bool steppedAside)
        {
            // A null facts or an offline role fails before ProductActive is asked.
            return enabled && steppedAside == false && facts?.Role is not (null or SessionRole.Offline)
               && AuthorityGate.ProductActive(facts, out _);
        }
    }
}
