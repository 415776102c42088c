namespace Cyvelio.GroundModel.Core.CsvScanner.Output;

/// <summary>
/// Source-agnostic Z-coordinate derivation for wellbore tops, shared by
/// the LAS and CSV readers so the same XYZ relationship is produced
/// regardless of the source format.
///
/// <para>Four shapes:</para>
/// <list type="bullet">
///   <item>
///     <description><c>flip = false, elev = 0</c>: <c>Z = md</c>.</description>
///   </item>
///   <item>
///     <description><c>flip = true, elev = 0</c>: <c>Z = -md</c>.</description>
///   </item>
///   <item>
///     <description><c>flip = false, elev = E</c>: <c>Z = E + md</c>.</description>
///   </item>
///   <item>
///     <description><c>flip = true, elev = E</c>: <c>Z = E - md</c>.</description>
///   </item>
/// </list>
/// </summary>
public static class ZFormula
{
    /// <summary>
    /// Derives the Z coordinate for a wellbore top at measured depth
    /// <paramref name="md"/> in a reference frame declared by
    /// <paramref name="flipZSign"/> and <paramref name="elevationOffset"/>.
    /// </summary>
    public static double Compute(double md, double elevationOffset, bool flipZSign)
    {
        // rel is md when flipped and -md otherwise; the offset branch subtracts it, giving E - md
        // or E + md.
        var rel = flipZSign ? md : -md;
        // An offset of exactly 0.0 takes the no-offset branch; both branches give the same result
        // then, so the split only keeps the sign shapes explicit.
        if (elevationOffset != 0.0) return elevationOffset - rel;
        // Example: md = 120 with flip gives -120; without flip it gives 120.
        return flipZSign ? -md : md;
    }
}
