/*
 * Holds one geodatabase dataset's name, type, geodatabase path and field descriptions.
 */
using System.Runtime.ConstrainedExecution;

namespace Cyvelio
{


    public class GdbItem
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string GDBPath { get; set; }
        public List<SimpleFieldDescription> fields { get; set; }
    }


}
