namespace Cyvelio
{
    /// <summary>
    /// A spatial reference picked by the user, kept by its display name and WKID; panes rebuild the
    /// spatial reference from the WKID when they need it.
    /// </summary>
    public sealed record SpatialReferenceItem(string Name, int Wkid);
}
