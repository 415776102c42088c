/*
 * Describes one field of a SEG-Y trace header (name, byte offset, width, label, sample format) as
 * a change-notifying object, and can turn it into a "name=offset:width" text spec. Every property
 * setter goes through SetProperty, so listeners are notified only when a value actually changes.
 * DataFormat and DataFormatSelector are two views of the same stored enum, and each keeps the
 * other's notification in step. The static default lists give preset coordinate and key fields for
 * 2D and 3D data, and IsCoordinateField picks out the X/Y entries by name.
 */
using ArcGIS.Desktop.Framework.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyvelio
{
    public enum CoordinateFormat
    {
        /// <summary>
        /// Default value, so constructing without a format gives Int.
        /// </summary>
        Int,
        IBMFloat
    }

    public class HeaderFieldData : PropertyChangedBase
    {
        /// <summary>
        /// Offsets are byte positions within the 240-byte SEG-Y trace header; HeaderOffset rejects
        /// anything outside 1..240.
        /// </summary>
        private const int HeaderOffsetMin = 1;
        private const int HeaderOffsetMax = 240;

        private string _headerName;
        private string _description; 
        private int _headerOffset;
        private int _headerWidth;
        private bool _overrideCoordinateScale;
        private bool _enabled;
        private CoordinateFormat _dataFormat;

        public bool OverrideCoordinateScale { get => _overrideCoordinateScale; set => SetProperty(ref _overrideCoordinateScale, value, () => OverrideCoordinateScale); }

        public string Description { get => _description; set => SetProperty(ref _description , value, () => _description); }

        public CoordinateFormat DataFormat {
            get => _dataFormat;
            set
            {
                // A change to the enum also raises a notification for the integer selector, so
                // anything bound to either one stays in sync.
                if (SetProperty(ref _dataFormat, value, () => DataFormat)) NotifyPropertyChanged(() => DataFormatSelector);
            }
        }

        /// <summary>
        /// Exposes the format as its enum integer (Int = 0, IBMFloat = 1); setting it only assigns
        /// DataFormat when the value differs.
        /// </summary>
        public int DataFormatSelector
        {
            get => (int)_dataFormat;
            set
            {
                CoordinateFormat type = (CoordinateFormat)value;
                if (_dataFormat != type) DataFormat = type;
            }
        }

        public HeaderFieldData(string headerName, int headerOffset, int headerWidth, string description, CoordinateFormat dataFormat = default(CoordinateFormat))
        {
            HeaderName = headerName;
            HeaderOffset = headerOffset;
            HeaderWidth = headerWidth;
            // An empty or null description falls back to the upper-cased name, e.g. "inlinenumber"
            // gives "INLINENUMBER".
            Description = string.IsNullOrEmpty(description) ? headerName.ToUpper() : description;
            OverrideCoordinateScale = false;
            IsEnabled = true;
            DataFormat = dataFormat;
        }

        public string HeaderName
        {
            get => _headerName;
            set => SetProperty(ref _headerName, value, () => _headerName);
        }

        public int HeaderOffset
        {
            get => _headerOffset;
            set
            {
                // An out-of-range value is silently ignored and the previous offset is kept; for a
                // new instance that leaves the default 0.
                if (value < HeaderOffsetMin || value > HeaderOffsetMax)
                {
                    return;
                }
                SetProperty(ref _headerOffset, value, () => _headerOffset);
            }
        }

        public int HeaderWidth
        {
            get => _headerWidth;
            set => SetProperty(ref _headerWidth, value, () => _headerWidth);
        }

        /// <summary>
        /// Each access builds new instances, so callers can edit the returned entries without
        /// changing later defaults.
        /// </summary>
        public static IEnumerable<HeaderFieldData> DefaultOverrideTraceHeaders2D
        {
            get => new List<HeaderFieldData>()
            {
                new HeaderFieldData("ensemblexcoordinate", 181, 4, "X"),
                new HeaderFieldData("ensembleycoordinate", 185, 4, "Y"),
                new HeaderFieldData("ensemblenumber", 21, 4, "Ensemble Number"),
                new HeaderFieldData("starttime", 109, 2, "Vertical Offsets")
            };
        }

        public static IEnumerable<HeaderFieldData> DefaultOverrideTraceHeaders3D
        {
            get => new List<HeaderFieldData>()
            {
                new HeaderFieldData("ensemblexcoordinate", 181, 4, "X"),
                new HeaderFieldData("ensembleycoordinate", 185, 4, "Y"),
                new HeaderFieldData("inlinenumber", 189, 4, "Inline"),
                new HeaderFieldData("crosslinenumber", 193, 4, "Crossline")
            };
        }

        public bool IsEnabled { get => _enabled; set => SetProperty(ref _enabled, value, () => IsEnabled); }

        /// <summary>
        /// Allowed field widths in bytes.
        /// </summary>
        public IEnumerable<int> HeaderWidthOptions
        {
            get => new List<int>() { 2, 4 };
        }

        public bool IsCoordinateField
        {
            get
            {
                // Matching ignores case and looks for a substring, so "ensemblexcoordinate" counts
                // as a coordinate field and "inlinenumber" does not.
                if (string.IsNullOrEmpty(HeaderName)) return false;
                var lowerCaseName = HeaderName.ToLower();
                return lowerCaseName.Contains("xcoordinate") || lowerCaseName.Contains("ycoordinate");
            }
        }

        /// <summary>
        /// Produces e.g. "ensemblexcoordinate=181:4", with ":IBMFloat" appended only for the IBM
        /// float format.
        /// </summary>
        public override string ToString()
        {
            if (DataFormat == CoordinateFormat.IBMFloat)
            {
                return $"{HeaderName}={HeaderOffset}:{HeaderWidth}:IBMFloat";
            }
            return $"{HeaderName}={HeaderOffset}:{HeaderWidth}";
        }
    }
}
