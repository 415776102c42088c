using System.Globalization;

namespace Cyvelio
{
    /// <summary>
    /// Decides whether / how to prompt the user about the AGS4 vertical-datum
    /// sign convention. Pure predicates - no UI, no I/O, no ArcGIS deps - so
    /// each branch is unit-testable in isolation.
    /// </summary>
    public static class AgsElevationSignPrompt
    {
        /// <summary>True when the probe situation warrants prompting the user.</summary>
        public static bool ShouldShow(LocaElevationProbeResult probe)
        {
            // Null, or any situation other than these three, means no prompt.
            if (probe == null) return false;
            return probe.Situation == LocaElevationSignSituation.AllPositive
                || probe.Situation == LocaElevationSignSituation.AllNegative
                || probe.Situation == LocaElevationSignSituation.Mixed;
        }

        /// <summary>
        /// Default checkbox state implied by the situation alone - != the user's
        /// own toggle state.
        /// </summary>
        public static bool DefaultFlip(LocaElevationProbeResult probe)
        {
            // Only all-positive pre-checks the flip; all-negative and mixed start unchecked.
            return probe != null && probe.Situation == LocaElevationSignSituation.AllPositive;
        }

        /// <summary>
        /// The user-facing prompt header, pre-baked with situation-specific
        /// wording and an example line when available.
        /// </summary>
        public static string Header(LocaElevationProbeResult probe)
        {
            if (probe == null || !ShouldShow(probe)) return string.Empty;

            // Any column other than LOCA_LOCZ is labelled LOCA_GL.
            string columnName = probe.Column == AGSLocationCoordinates.Z_COLUMN.LOCA_LOCZ
                ? "LOCA_LOCZ"
                : "LOCA_GL";

            string summary;
            switch (probe.Situation)
            {
                case LocaElevationSignSituation.AllPositive:
                    summary = columnName + " values are all positive" + Example(probe) + ".";
                    break;

                case LocaElevationSignSituation.AllNegative:
                    summary = columnName + " values are all negative" + Example(probe) + ".";
                    break;

                // Only Mixed reaches here, since ShouldShow filtered out the other situations.
                default:
                    summary = $"{columnName} values are mixed: {probe.PositiveCount} positive, {probe.NegativeCount} negative.";
                    break;
            }

            return summary + " Choose whether to flip the sign on import:";
        }

        private static string Example(LocaElevationProbeResult probe)
        {
            // The example is omitted unless both the id and the value are present.
            if (probe.ExampleLocaId == null || !probe.ExampleValue.HasValue)
                return string.Empty;

            // Always signed, with at most two decimals: 12.345 gives "+12.35", -3 gives "-3", 0
            // gives "0".
            string value = probe.ExampleValue.Value.ToString("+0.##;-0.##;0", CultureInfo.InvariantCulture);
            return $" (e.g. {probe.ExampleLocaId} = {value} m)";
        }
    }
}
