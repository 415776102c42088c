/*
 * Flattens an ArcGIS Field into plain strings through FromField. It keeps the name and alias, the
 * field type as its enum name, and the length as decimal text, so a length of 255 becomes "255".
 */
using ArcGIS.Core.Data;
using System;

namespace Cyvelio
{
    public class SimpleFieldDescription
    {
        public string name { get; set; }
        public string alias { get; set; }
        public string type { get; set; }
        public string? length { get; set; }
    }

    public class SimpleFieldDescriptionHelper
    {
        public static SimpleFieldDescription FromField(Field field)
        {
            string? lengthStr = Convert.ToString(field.Length);
            SimpleFieldDescription desc = new SimpleFieldDescription()
            {
                name = field.Name,
                alias = field.AliasName,
                type = field.FieldType.ToString(),
                length = lengthStr
            };
            return desc;
        }
    }
}
