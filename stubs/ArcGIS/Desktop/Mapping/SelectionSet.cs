// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Mapping.SelectionSet): object ids per
// map member.
using System.Collections.Generic;

namespace ArcGIS.Desktop.Mapping
{
    public sealed class SelectionSet
    {
        private readonly Dictionary<MapMember, List<long>> _ids;

        private SelectionSet(Dictionary<MapMember, List<long>> ids)
        {
            _ids = ids;
        }

        public static SelectionSet FromDictionary(Dictionary<MapMember, List<long>> ids) =>
            new SelectionSet(ids.ToDictionary(kv => kv.Key, kv => kv.Value.ToList()));

        /// <summary>The number of map members with selected ids.</summary>
        public int Count => _ids.Count;

        public IReadOnlyList<long> this[MapMember member] => _ids.TryGetValue(member, out var ids) ? ids : new List<long>();

        public bool Contains(MapMember member) => _ids.ContainsKey(member);

        public Dictionary<MapMember, List<long>> ToDictionary() => _ids.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
    }
}
