/*
 * Describes one trace-header field for a bound display: its name, starting byte, width and
 * description. Only View and Value raise PropertyChanged; setting Field, Position, ByteCount or
 * Scalar notifies nothing.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Cyvelio.GroundModel.Core.SegyScanner
{
    public class TraceHeaderColumn : INotifyPropertyChanged
    {
        private string _value;
        private int _scalarValue;
        private readonly string _description;

        public event PropertyChangedEventHandler PropertyChanged;

        private bool _view = true;

        public string Field { get; set; } = "";
        public string Range { get; set; } = "";

        public TraceHeaderColumn(string name, int position, int bytecount, string desc)
        {
            View = true; // Needs notify
            Field = name;
            Position = position;
            // Range is inclusive: position 1 with 4 bytes gives "1-4". It is computed once here
            // and does not follow later changes to Position or ByteCount.
            Range = $"{position}-{position + bytecount - 1}";
            ByteCount = bytecount;
            _description = desc;
        }

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public bool View
        {
            get => _view;
            set
            {
                _view = value;
                NotifyPropertyChanged();
            }
        }

        public string FormattedField => SplitCamelCase(Field);

        public int Position { get; set; }
        public int ByteCount { get; set; }

        public string ShortDescription
        {
            get
            {
                // Position 29 gets fixed text instead of its description. Other descriptions of 60
                // characters or more are cut to the first 60 plus "...".
                if (Position == 29) return "Trace identiciation code.";
                return _description.Length < 60 ? _description : _description.Substring(0, 60) + "...";
            }
        }

        public string Description => _description;

        /// <summary>
        /// Stored only, with no change notification.
        /// </summary>
        public int Scalar
        {
            get => _scalarValue;
            set => _scalarValue = value;
        }

        public string Value
        {
            get => _value;
            set
            {
                _value = value;
                NotifyPropertyChanged();
            }
        }

        internal static string SplitCamelCase(string input)
        {
            // Puts a space before every capital and trims the leading one: "EnsembleXCoordinate"
            // becomes "Ensemble X Coordinate", and consecutive capitals are each separated.
            return Regex.Replace(input, "([A-Z])", " $1", RegexOptions.Compiled).Trim();
        }
    }
}
