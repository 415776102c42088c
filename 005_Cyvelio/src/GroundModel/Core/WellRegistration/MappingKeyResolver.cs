using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyvelio.GroundModel.Core.WellRegistration
{
    /// <summary>
    /// Resolves a mapping key to the exact stored form for a log's metadata kind.
    /// Only entries actually present in the table count (no synthesized defaults). Order:
    /// <c>priorKey</c>, then the ordered <c>candidates</c>, then "" (unbound).
    /// Matching ignores case.
    /// </summary>
    public static class MappingKeyResolver
    {
        /// <summary>
        /// Returns the spelling stored in availableKeys, not the given name. E.g. prior "wellid"
        /// with available ["UWI", "WellID"] gives "WellID". When stored keys differ only by case,
        /// the earliest one wins. Null or empty names never match.
        /// </summary>
        public static string Resolve(string priorKey, IReadOnlyList<string> availableKeys, IReadOnlyList<string> candidates)
        {
            string Match(string name)
            {
                return string.IsNullOrEmpty(name) ? null : availableKeys.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
            }

            string prior = Match(priorKey);
            if (prior != null)
            {
                return prior;
            }

            foreach (string candidate in candidates)
            {
                string hit = Match(candidate);
                if (hit != null)
                {
                    return hit;
                }
            }

            // An empty string, not null, marks the key as unbound.
            return "";
        }
    }
}
