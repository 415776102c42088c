using System.Collections.Generic;

namespace Cyvelio
{
    /// <summary>
    /// The measurements of one heading read for one borehole, collected row by row.
    /// </summary>
    public class AGSColumn
    {
        public AGSColumn(string header, LogDataMeasurementDataType dataType)
        {
            this.header = header;
            this.dataType = dataType;
        }

        public string header;
        public LogDataMeasurementDataType dataType;
        public List<LogDataMeasurement> logValues = new List<LogDataMeasurement>();
    }
}
