/*
 * Holds what the SEG-Y scanner shows about trace header fields: TraceHeaderColumn describes one
 * header field for a bindable grid, and TraceHeader carries one trace's header values as plain
 * properties. A column records the field's name, its starting byte and its byte count, and derives
 * a display range and a shortened description from them. Only View and Value raise
 * PropertyChanged, so a bound view refreshes when the checkbox is toggled or a new value is
 * written, while changes to the other properties are not announced.
 */
using ArcGIS.Desktop.Catalog;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Mapping;
using Cyvelio.SEGYScanner;
using Cyvelio.Util;
using System.ComponentModel;
using static Cyvelio.SEGYScannerViewModel;


namespace Cyvelio
{   
    /// <summary>
    /// Each instance describes one header field, identified by its start byte and its length in
    /// bytes.
    /// </summary>
    public class TraceHeaderColumn : INotifyPropertyChanged //this is for header values shown in columns.
    {
        private bool _view=true; 
        private string _value;
        /// <summary>
        /// Read and written through Scalar, with no change notification.
        /// </summary>
        private int _scalar_value;
        private string desciption;
        
        public event PropertyChangedEventHandler PropertyChanged;
        public TraceHeaderColumn(string name, int position,int bytecount, string desc)
        {
            View=true; //this shows the checkbox field is true.
            Field = name;
            Position = position;
            // Range counts both ends, so a 2-byte field at 115 reads "115-116".
            Range = $"{position}-{position+bytecount-1}";
            ByteCount = bytecount;
            desciption = desc;
           
        }
        public TraceHeaderColumn( string name, SEGYPos position, int bytecount, string desc)
        {
            // Convert.ToInt32 turns the SEGYPos value into the integer byte position used for
            // Position and Range; beyond that this constructor matches the int one.
            int positionInt = Convert.ToInt32(position); //convert position SEGYPos to Int.
            View=true; //this shows the checkbox field is true.
            Field = name;
            Position = positionInt;
            Range = $"{positionInt}-{positionInt + bytecount - 1}";
            ByteCount = bytecount;
            desciption = desc;
           
        }
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the View and Value setters
        /// raise the event with "View" or "Value" without passing a string.
        /// </summary>
        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public bool View { get { return _view; } set { _view = value; NotifyPropertyChanged(); } } //get and set checkbox field. gets the isChecked //sets isChecked when user clicks it.
        public string Field { get; set; }//used for displaying Column name for the view.
        /// <summary>
        /// Recomputed from Field on every read and never announced as changed on its own.
        /// </summary>
        public string FormattedField { get { return SEGYScannerViewModel.SplitCamelCase(this.Field); } }
        public string Range { get; set; }// 189-192
        public int Position { get; set; }//189
        public int ByteCount { get; set; }//4 (189+4)=193
        /// <summary>
        /// Descriptions shorter than 60 characters come back whole, and longer ones keep their
        /// first 60 characters plus "...", so a description of exactly 60 characters also gets the
        /// suffix. Position 29 returns a fixed text instead. desc must not be null here, since its
        /// Length is read.
        /// </summary>
        public string ShortDescription { get 
            {
                int maxLength = 60;
                if (this.Position == 29) { return "Trace identiciation code."; }
                if (this.desciption.Length < maxLength) { return this.desciption; } return this.desciption.Substring(0, maxLength) + "...";
            }
        } //returns a shorten version of description. string substr.
        public string Description {get { return this.desciption; } } //if you need full desciption.
        /// <summary>
        /// Plain storage that raises no notification, unlike Value.
        /// </summary>
        public int Scalar { get { return _scalar_value; } set { _scalar_value = value; } }
        public string Value { get { return _value; } set { _value = value; NotifyPropertyChanged(); } } //returns correct value contained in that bytecode
    }

    /// <summary>
    /// One trace's header values as auto-properties with no behaviour of their own, so every value
    /// is whatever the code that fills the object puts there.
    /// </summary>
    public class TraceHeader
    {
        /// <summary>
        /// TraceNr is a long, unlike the int sequence numbers that follow it.
        /// </summary>
        public long TraceNr { get; set; }
        public int TraceSeqNumberWithinLine { get; set; }
        public int TraceSeqNumberWithinFile { get; set; }
        public int OriginalFieldRecordNumber { get; set; }
        public int TraceWithinOriginalFieldRecord { get; set; }
        public int EnergySourcePointNumber { get; set; }
        public int EnsembleNumber { get; set; }
        public int TraceNumberInEnsemble { get; set; }
        public int TraceIdentificationCode { get; set; }
        /// <summary>
        /// Elevations, depths and coordinates are held as double, while their scalar fields
        /// (ElevationScalar, CoordinateScalar, ShotpointScalar, TimeScalar) sit beside them as int,
        /// and nothing in this class applies a scalar to a value.
        /// </summary>
        public double ElevationOfReceiverGroup { get; set; }
        public double SurfaceElevationAtSourceLocation { get; set; }
        public double SourceDepthBelowSurface { get; set; }
        public double SeismicDatumElevationAtReceiverGroup { get; set; }
        public double SeismicDatumElevationAtSource { get; set; }
        public double WaterColumnHeightAtSourceLocation { get; set; }
        public double WaterColumnHeightAtReceiverGroupLocation { get; set; }
        public int ElevationScalar { get; set; }
        public int CoordinateUnits { get; set; }
        public int CoordinateScalar { get; set; }
        public double SourceXCoordinate { get; set; }
        public double SourceYCoordinate { get; set; }
        public double GroupXCoordinate { get; set; }
        public double GroupYCoordinate { get; set; }
        public int LagTimeA { get; set; }
        public int LagTimeB { get; set; }
        public int DelayRecordingTime { get; set; }
        public int MuteTimeStart { get; set; }
        public int MuteTimeEnd { get; set; }
        public int TaperOverTravel { get; set; }
        public double EnsembleXCoordinate { get; set; }
        public double EnsembleYCoordinate { get; set; }
        public int NumberOfSamplesInThisTrace { get; set; }
        public int SampleIntervalForThisTrace { get; set; }
        public int YearDataRecorded { get; set; }
        public int DayOfYear { get; set; }
        public int HourOfDay { get; set; }
        public int MinuteOfHour { get; set; }
        public int SecondOfMinute { get; set; }
        public int TimeBasicCode { get; set; }
        public int Inline { get; set; }
        public int Crossline { get; set; }
        public double Shotpoint { get; set; }
        public int ShotpointScalar { get; set; }
        public int TimeScalar { get; set; }
        public TraceHeader()
        {
        }






    }

}
