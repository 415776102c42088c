/*
 * Turns a SegyScanInfo into display values for a grid: the constructor converts the sample format
 * code, header endianness and sample count into strings and builds one row per segment, as
 * SegySegmentInfo2D or SegySegmentInfo3D depending on is2D. Validation runs once for the whole
 * scan and the same error text, if any, is attached to every row. Each property setter raises
 * PropertyChanged with its own name on every assignment, without comparing the old and new values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Cyvelio.UI
{
    public class SegyScanInfoViewModel : INotifyPropertyChanged
    {
        private SegyScanInfo _segyScanInfo;
        private string _dataFormatCode;
        private string _headerEndianness;
        private string _sampleCount;
        private IList<object> _segmentInfoList;

        public SegyScanInfoViewModel(SegyScanInfo info, bool is2D)
        {
            _segyScanInfo = info;

            var type = typeof(DataSampleFormatCode);

            // The code goes through its string form into the enum; a number with no named member
            // still yields an enum value, and GetEnumDescription then falls back to that number as
            // text.
            var sampleFormatCode = (DataSampleFormatCode)Enum.Parse(type, (_segyScanInfo.dataSampleFormatCode).ToString());
            DataFormatCode = GetEnumDescription(sampleFormatCode);

            // Stored as received; the getter turns it into a display label.
            HeaderEndianness = _segyScanInfo.headerEndianness;
            SampleCount = (_segyScanInfo.sampleCount).ToString();

            // Validate and add errors if necessary
            var numericError = _segyScanInfo.Validate(is2D);
            
            // 2D rows record crossline numbers as the start and end ensemble numbers.
            if (is2D == true)
            {
                var segmentList = new List<object>();
                foreach (var seg in _segyScanInfo.segmentInfo)
                {
                    // startTime and traceCount come from the whole scan, so every row repeats the
                    // same values.
                    var segment2D = new SegySegmentInfo2D
                    {
                        startXCoordinate = seg.binInfoStart.ensembleXCoordinate,
                        startYCoordinate = seg.binInfoStart.ensembleYCoordinate,
                        endXCoordinate = seg.binInfoStop.ensembleXCoordinate,
                        endYCoordinate = seg.binInfoStop.ensembleYCoordinate,

                        traceStart = seg.traceStart,
                        traceStop = seg.traceStop,
                        startEnsembleNumber = seg.binInfoStart.crosslineNumber,
                        endEnsembleNumber = seg.binInfoStop.crosslineNumber,
                        startTime = _segyScanInfo.startTime,
                        traceCount = _segyScanInfo.traceCount
                    };
                    // The single scan-wide error is added to each row, so every segment shows it.
                    if (!string.IsNullOrEmpty(numericError))
                    {
                        segment2D.AddError(numericError);
                    }
                    segmentList.Add(segment2D);
                }
                // Rows are held as object so one list type serves both row classes.
                SegmentInfoList = segmentList;
            }
            else
            {
                var segmentList = new List<object>();
                foreach (var seg in _segyScanInfo.segmentInfo)
                {
                    // 3D rows take the inline number from the start bin only; crosslines come from
                    // the start and stop bins.
                    var info3D = new SegySegmentInfo3D
                    {
                        startXCoordinate = seg.binInfoStart.ensembleXCoordinate,
                        startYCoordinate = seg.binInfoStart.ensembleYCoordinate,
                        endXCoordinate = seg.binInfoStop.ensembleXCoordinate,
                        endYCoordinate = seg.binInfoStop.ensembleYCoordinate,

                        traceStart = seg.traceStart,
                        traceStop = seg.traceStop,
                        inlineNumber = seg.binInfoStart.inlineNumber,
                        startCrosslinneNumber = seg.binInfoStart.crosslineNumber,
                        endCrosslinneNumber = seg.binInfoStop.crosslineNumber,
                        startTime = _segyScanInfo.startTime,
                        traceCount = _segyScanInfo.traceCount
                    };
                    if (!string.IsNullOrEmpty(numericError))
                    {
                        info3D.AddError(numericError);
                    }
                    segmentList.Add(info3D);
                }
                SegmentInfoList = segmentList;
                    }
        }


        public string DataFormatCode
        {
            get
            {
                return _dataFormatCode;
            }
            set
            {
                _dataFormatCode = value;
                OnPropertyChanged("DataFormatCode");
            }
        }

        public string HeaderEndianness
        {
            get
            {
                // Only "BigEndian", in any letter case, maps to "Big Endian"; any other value,
                // including null or empty, shows as "Little Endian".
                if (string.Equals(_headerEndianness, "BigEndian", StringComparison.CurrentCultureIgnoreCase))
                    return "Big Endian";
                else
                    return "Little Endian";
            }
            set
            {
                _headerEndianness = value;
                OnPropertyChanged("HeaderEndianness");
            }
        }

        public string SampleCount
        {
            get
            {
                return _sampleCount;
            }
            set
            {
                _sampleCount = value;
                OnPropertyChanged("SampleCount");
            }
        }

        public IList<object> SegmentInfoList
        {
            get
            {
                return _segmentInfoList;
            }
            set
            {
                _segmentInfoList = value;
                OnPropertyChanged("SegmentInfoList");
            }
        }

        /// <summary>
        /// Returns the member's Description attribute text when it has one, otherwise the member
        /// name.
        /// </summary>
        private static string GetEnumDescription(Enum value)
        {
            // GetField returns null for values that are not a single named member, in which case
            // the plain ToString text is used.
            var field = value.GetType().GetField(value.ToString());
            if (field == null)
                return value.ToString();

            var attribute = (DescriptionAttribute)Attribute.GetCustomAttribute(
                field, typeof(DescriptionAttribute));

            if (attribute != null)
                return attribute.Description;

            return value.ToString();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The setters above pass their names explicitly, so CallerMemberName only supplies the
        /// name when a caller leaves the argument out.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
