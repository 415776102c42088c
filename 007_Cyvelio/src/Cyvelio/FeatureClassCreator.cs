using System.Collections.Generic;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;

namespace Cyvelio
{
    /// <summary>
    /// Creates the tables and feature classes of an import. To be used within QueuedTask.Run.
    /// </summary>
    public static class FeatureClassCreator
    {
        /// <summary>
        /// False when the geodatabase refuses the table, e.g. when one of that name exists.
        /// </summary>
        public static bool CreateTable(Geodatabase geodatabase, string name, List<FieldDescription> fields)
        {
            SchemaBuilder builder = new SchemaBuilder(geodatabase);
            builder.Create(new TableDescription(name, fields));
            return builder.Build();
        }

        public static bool CreateFeatureClass(Geodatabase geodatabase, string name, List<FieldDescription> fields, ShapeDescription shape)
        {
            SchemaBuilder builder = new SchemaBuilder(geodatabase);
            builder.Create(new FeatureClassDescription(name, fields, shape));
            return builder.Build();
        }
    }
}
