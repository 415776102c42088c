namespace Cyvelio
{
    /// <summary>
    /// A coordinate system offered for selection: its name and WKID.
    /// </summary>
    public record SpatialReferenceItem(string Name, int Wkid);
}
