using System.Collections.Generic;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework.Contracts;

namespace Cyvelio
{
    /// <summary>
    /// One entry of the AGS scanner's input list: an AGS file, with its scanner, scan state and
    /// read settings, or a LOCA layer of the map.
    /// </summary>
    public class PathItem : PropertyChangedBase
    {
        public enum SCAN_STATE
        {
            NO_SCAN,
            SCAN_OK,
            SCAN_WARNING,
            SCAN_ERROR
        }

        public enum ItemType
        {
            File,
            Layer
        }

        /// <summary>
        /// A data row with fewer fields than its HEADING: its group, its index among the group's
        /// data rows and its line in the file.
        /// </summary>
        public record MissingFieldRow(string GroupName, int RowIndexInGroup, int FileLine);

        /// <summary>
        /// A file item gets its scanner here; a layer item has none.
        /// </summary>
        public PathItem(string name, string path, SpatialReference sref, ItemType itemType)
        {
            this.Name = name;
            this.Path = path;
            this.SREF = sref;
            this.GetItemType = itemType;
            if (itemType == ItemType.File)
            {
                this.Scanner = new AGSTextScanner(path);
            }
        }

        public static PathItem FromFilePath(string filename, SpatialReference sref)
        {
            return new PathItem(System.IO.Path.GetFileName(filename), filename, sref, ItemType.File);
        }

        public string Name { get; }
        public string Path { get; }
        public SpatialReference SREF { get; }
        public ItemType GetItemType { get; }
        public AGSTextScanner Scanner { get; }
        public AGSDICTReader dict_VERSION_4_1_1_reader { get; set; }

        public AGSReadSettings ReadSettings { get; private set; } = new AGSReadSettings();
        public List<string> ScanMessages { get; } = new List<string>();
        public List<MissingFieldRow> MissingFieldRows { get; } = new List<MissingFieldRow>();

        private SCAN_STATE scanState_ = SCAN_STATE.NO_SCAN;
        public SCAN_STATE ScanState
        {
            get { return scanState_; }
            set
            {
                if (SetProperty(ref scanState_, value, () => ScanState))
                {
                    NotifyPropertyChanged(() => IsImportable);
                }
            }
        }

        /// <summary>
        /// A file whose scan found errors, or that is not scanned yet, cannot be imported.
        /// </summary>
        public bool IsImportable
        {
            get { return ScanState == SCAN_STATE.SCAN_OK || ScanState == SCAN_STATE.SCAN_WARNING; }
        }

        private bool isCheckedForImport_;
        public bool IsCheckedForImport
        {
            get { return isCheckedForImport_; }
            set { SetProperty(ref isCheckedForImport_, value, () => IsCheckedForImport); }
        }

        /// <summary>
        /// True once Setup has run on a scanned file.
        /// </summary>
        public bool IsInit { get; private set; }

        /// <summary>
        /// Finds the file's XY and Z columns from its LOCA group. It runs once per scanned file, so
        /// a sign rule the user chose afterwards is kept; before the scan it only gives the
        /// defaults of a file without groups.
        /// </summary>
        public void Setup()
        {
            if (this.GetItemType != ItemType.File || this.IsInit)
            {
                return;
            }
            this.ReadSettings = AGSReadSettings.FindReaderSettings(this.Scanner);
            this.IsInit = this.ScanState != SCAN_STATE.NO_SCAN;
        }
    }
}
