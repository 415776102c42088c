/*
 * Copies an ArcGIS Field into a plain object of strings, turning the field type enum into its name
 * and the length into text, so 255 becomes "255".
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
        public string length { get; set; }
    }

    public class SimpleFieldDescriptionHelper {
        [CLSCompliant(false)]
        public static SimpleFieldDescription FromField(Field field) {
            string length = Convert.ToString(field.Length);
            return new SimpleFieldDescription { name = field.Name, alias = field.AliasName, type = field.FieldType.ToString(), length = length };
        }
    }
}
