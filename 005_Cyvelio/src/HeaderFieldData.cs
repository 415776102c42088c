/*
 * Holds one trace-header field's settings (name, byte offset, width, description, value format and
 * flags) and raises PropertyChanged whenever a setter actually changes a value, so bound UI
 * widgets can refresh. Every setter routes through SetProperty, which compares the old and new
 * values and notifies only on a real change. DataFormat and DataFormatSelector share one backing
 * field, and setting either one notifies both names. ToString renders the field as
 * name=offset:width, and appends the format for X/Y coordinate fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;


namespace Cyvelio
{
    /// <summary>
    /// Model class that along with UI widgets represents a single input field and its properties
    /// </summary>
    public class HeaderFieldData : INotifyPropertyChanged
    {
        /// <summary>
        /// The HeaderOffset setter silently ignores values outside 1..240 and keeps the previous
        /// value, which starts at 0.
        /// </summary>
        private const int HeaderOffsetMin = 1;    // Validation
        private const int HeaderOffsetMax = 240;  // Validation

        private int _headerOffset;
        private int _headerWidth;
        private bool _overrideCoordinateScale;
        private bool _enabled;
        private CoordinateFormat _dataFormat;

        /// <summary>
        /// Starts with an empty handler, so raising the event with no subscribers does nothing.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = (a, b) => { };

        /// <summary>
        /// Returns true only when the value differs according to Equals. DataFormat uses this
        /// result to raise a second notification. CallerMemberName supplies the name of the calling
        /// property.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(field, value))
                return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }

        private string _headerName = string.Empty;
        private string _description = string.Empty;

        // Constructor to set default val
        public HeaderFieldData(string headerName, int headerOffset, int headerWidth, string description)
        {
            this.HeaderName = headerName;
            // An out-of-range offset is dropped by the setter, so the new object keeps offset 0.
            this.HeaderOffset = headerOffset;
            this.HeaderWidth = headerWidth;
            // A null or empty description falls back to the upper-cased name, so "starttime"
            // becomes "STARTTIME".
            this.Description = string.IsNullOrEmpty(description) ? headerName.ToUpper() : description;
            this.OverrideCoordinateScale = false;
            this.IsEnabled = true;
        }

        // Getter and Setters for Properties that will possibly call the
        // Property Changed event if they work correctly.
        public string HeaderName
        {
            get { return _headerName; }
            set { SetProperty(ref _headerName, value); }
        }

        public string Description
        {
            get { return this._description; }
            set { SetProperty(ref _description, value); }
        }

        /// <summary>
        /// Trace Header byte offset; from 1 to 240 inclusive
        /// </summary>
        public int HeaderOffset
        {
            get { return this._headerOffset; }
            set
            {
                if (value >= HeaderOffsetMin && value <= HeaderOffsetMax)
                {
                    SetProperty(ref _headerOffset, value);
                }
            }
        }

        /// <summary>
        /// Trace Header data length/value width(1-byte, 2-byte, 4-byte etc)
        /// </summary>
        public int HeaderWidth
        {
            get { return this._headerWidth; }
            set { SetProperty(ref _headerWidth, value); }
        }

        public bool OverrideCoordinateScale
        {
            get { return this._overrideCoordinateScale; }
            set { SetProperty(ref _overrideCoordinateScale, value); }
        }

        public bool IsEnabled
        {
            get { return this._enabled; }
            set { SetProperty(ref _enabled, value); }
        }

        public CoordinateFormat DataFormat
        {
            get { return this._dataFormat; }
            set
            {
                // Only a real change triggers the extra notification, so equal assignments stay
                // silent for both properties.
                if (SetProperty(ref _dataFormat, value))
                {
                    // The selector mirrors the format, so it changed too
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DataFormatSelector)));
                }
            }
        }

        /// <summary>
        /// Convenience wrapper for the UI, as a workaround to selection functionality
        /// </summary>
        public int DataFormatSelector
        {
            get { return (int)_dataFormat; }
            set
            {
                var temp = (CoordinateFormat)value;
                // An unchanged selection stops here. Otherwise the DataFormat setter stores the
                // value and notifies both DataFormat and DataFormatSelector.
                if (_dataFormat != temp)
                {
                    this.DataFormat = temp;
                }
            }
        }

        // Read-only; tells whether the field holds an X or Y coordinate
        public bool IsCoordinateField
        {
            get
            {
                // The match is a lower-cased substring test, so "ensemblexcoordinate" counts as a
                // coordinate field while "inlinenumber" does not.
                var @field = this.HeaderName.ToLower();
                return @field.Contains("xcoordinate") || @field.Contains("ycoordinate");
            }
        }

        /// <summary>
        /// Builds a new array on each read and offers only 2 and 4, although the HeaderWidth setter
        /// accepts any value.
        /// </summary>
        public IEnumerable<int> HeaderWidthOptions => new[] { 2, 4 };

        /// <summary>
        /// Each read builds new instances, so a caller can edit the returned fields without
        /// affecting later reads. The 4-byte X field at 181 covers bytes 181–184, which is why Y
        /// starts at 185.
        /// </summary>
        public static IEnumerable<HeaderFieldData> DefaultOverrideTraceHeaders2D => new List<HeaderFieldData>
            {
                new HeaderFieldData("ensemblexcoordinate", 181, 4, "X"),
                new HeaderFieldData("ensembleycoordinate", 185, 4, "Y"),
                new HeaderFieldData("ensemblenumber", 21, 4, "Ensemble Number"),
                new HeaderFieldData("starttime", 109, 2, "Vertical Offsets")
            };

        public static IEnumerable<HeaderFieldData> DefaultOverrideTraceHeaders3D => new List<HeaderFieldData>
            {
                new HeaderFieldData("ensemblexcoordinate", 181, 4, "X"),
                new HeaderFieldData("ensembleycoordinate", 185, 4, "Y"),
                new HeaderFieldData("inlinenumber", 189, 4, "Inline"),
                new HeaderFieldData("crosslinenumber", 193, 4, "Crossline")
            };

        public override string ToString()
        {
            if (this.IsCoordinateField)
            {
                // Any format other than IBMFloat prints as "Integer". With IBMFloat, the X preset
                // prints "ensemblexcoordinate=181:4:IBMFloat".
                var s = DataFormat == CoordinateFormat.IBMFloat ? "IBMFloat" : "Integer";
                return $"{HeaderName}={HeaderOffset}:{HeaderWidth}:{s}";
            }
            else
            {
                // Fields that are not coordinates omit the format, for example "starttime=109:2".
                return $"{HeaderName}={HeaderOffset}:{HeaderWidth}";
            }
        }
    }
}
