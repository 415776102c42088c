// Stand-in for the ArcGIS Pro host SDK (the parts of a MultipartBuilderEx): adding a list of
// segments to it adds a part to the builder.
using System.Collections.Generic;

namespace ArcGIS.Core.Geometry
{
    public sealed class BuilderPartCollection
    {
        private readonly MultipartBuilderEx _builder;

        internal BuilderPartCollection(MultipartBuilderEx builder)
        {
            _builder = builder;
        }

        public void Add(IEnumerable<Segment> segments) => _builder.AddPart(segments);
    }
}
