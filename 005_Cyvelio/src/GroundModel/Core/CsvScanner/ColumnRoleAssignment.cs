/*
 * Holds optional column indices for the X, Y and Z roles, derives the geometry kind from which
 * ones are set, and reports invalid assignments as a list of messages.
 */
namespace Cyvelio.GroundModel.Core.CsvScanner;

using Cyvelio.GroundModel.Core.CsvScanner.Output;

public sealed record ColumnRoleAssignment(int? XIndex, int? YIndex, int? ZIndex)
{
    /// <summary>
    /// Any other mix falls to None: for example, X and Z set with Y unset gives None.
    /// </summary>
    public GeometryKind Kind
    {
        get
        {
            if (XIndex.HasValue && YIndex.HasValue && ZIndex.HasValue) return GeometryKind.XYZ;
            if (XIndex.HasValue && YIndex.HasValue) return GeometryKind.XY;
            if (!XIndex.HasValue && !YIndex.HasValue && ZIndex.HasValue) return GeometryKind.ZOnly;
            return GeometryKind.None;
        }
    }

    public IReadOnlyList<string> Validate()
    {
        var errors = new List<string>();

        if (XIndex.HasValue != YIndex.HasValue)
            errors.Add("X and Y must both be set, or both be unset.");

        var indices = new[] { XIndex, YIndex, ZIndex }
            .Where(static i => i.HasValue)
            .Select(static i => i!.Value)
            .ToList();

        // A repeated index lowers the distinct count: indices 2, 2 and 5 give 3 against 2, so the
        // error is added.
        if (indices.Count != indices.Distinct().Count())
            errors.Add("The same column cannot be assigned to two roles.");

        return errors;
    }
}
