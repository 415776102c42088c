namespace Cyvelio
{
#nullable disable
    /// <summary>
    /// Represents a single entry in an AGS header.
    /// </summary>
    /// <param name="heading">The full heading text for the schema named field</param>
    /// <param name="unit">The unit of measurement</param>
    /// <param name="type">The type the field represents</param>
    /// <param name="desc">The description of the field</param>


    public record AGSHeading(string heading, string unit, string type, string desc);
}
