using System.Collections.Generic;

namespace Cyvelio
{
    /// <summary>
    /// One AGS group as a table: its name, where it is read from (the AGS file, or the table of the
    /// geodatabase) and its fields.
    /// </summary>
    public class AGSGroup
    {
        public string Name { get; init; }
        public string Path { get; init; }
        public List<SimpleFieldDescription> fields { get; init; }
    }
}
