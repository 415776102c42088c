using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using Cyvelio.CloudBrowser.Actions;
using Cyvelio.Models;
using Cyvelio.Services;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace Cyvelio
{
    /// <summary>
    /// Browses one cloud connection: its buckets or containers at the top, then the folders and
    /// objects under a prefix. The listing shown is kept on the data provider (CachedItems, and
    /// CachedUrl for where it was listed), so a refresh lists the same place again.
    /// </summary>
    internal class CloudBrowserDockPaneViewModel : DockPane
    {
        private const string _dockPaneID = "Cyvelio_CloudBrowserDockPane";
        private static CloudBrowserDockPaneViewModel instance;

        private ICloudDataSource _provider;
        private Bucket _bucket;
        private string _prefix = string.Empty;

        public ICommand OpenItemCmd { get; set; }
        public ICommand UpCmd { get; set; }
        public ICommand RefreshCmd { get; set; }

        public CloudBrowserDockPaneViewModel()
        {
            OpenItemCmd = new DelegateCommand(obj => { if (obj is StorageItem item) Open(item); });
            UpCmd = new DelegateCommand(_ => Up());
            RefreshCmd = new DelegateCommand(_ => List(_bucket, _prefix));
        }

        private ICloudConnectionConfig _selectedConnectionConfig;
        /// <summary>
        /// Setting a connection builds its data provider, marks it connected in the connection
        /// service and lists its buckets or containers.
        /// </summary>
        public ICloudConnectionConfig SelectedConnectionConfig
        {
            get { return _selectedConnectionConfig; }
            set
            {
                SetProperty(ref _selectedConnectionConfig, value, () => SelectedConnectionConfig);
                _provider = value is null ? null : DataProviderFactory.BuildDataProvider(value);
                if (value is not null)
                    GroundModelCore.Resolve<ICloudConnectionService>()?.Connect(value);
                List(default, string.Empty);
            }
        }

        /// <summary>
        /// The buckets or containers at the top; inside one, its folders first, then its objects.
        /// </summary>
        public ObservableCollection<StorageItem> Items => _provider?.CachedItems ?? new ObservableCollection<StorageItem>();

        /// <summary>
        /// Where the listing was made: the provider's root URL at the top, else the URL of the
        /// bucket or folder.
        /// </summary>
        public string CurrentUrl => _provider?.CachedUrl ?? string.Empty;

        /// <summary>
        /// A bucket or folder is listed; an object is not a place to go.
        /// </summary>
        public void Open(StorageItem item)
        {
            if (item.ItemType == StorageItem.ITEM_TYPE.Object)
                return;
            List(item.GetContainer(), item.ItemType == StorageItem.ITEM_TYPE.Bucket ? string.Empty : item.Path);
        }

        /// <summary>
        /// One folder up; from the top of a bucket, back to the bucket list.
        /// </summary>
        public void Up()
        {
            if (string.IsNullOrEmpty(_bucket.Bucketname))
                return;
            if (string.IsNullOrEmpty(_prefix))
            {
                List(default, string.Empty);
                return;
            }
            var folder = _prefix.TrimEnd(CloudBrowserDockPaneView.DELIMITER);
            var index = folder.LastIndexOf(CloudBrowserDockPaneView.DELIMITER);
            List(_bucket, index < 0 ? string.Empty : folder.Substring(0, index + 1));
        }

        /// <summary>
        /// The URLs of the selected items, as the storage knows them, with this connection: the
        /// argument of the context-menu actions.
        /// </summary>
        public ActionArgs GetActionArgs(IEnumerable<StorageItem> selected)
        {
            var urls = _provider is null ? new List<string>() : selected.Select(item => _provider.BuildUrl(item)).ToList();
            return new ActionArgs(urls, SelectedConnectionConfig);
        }

        private void List(Bucket bucket, string prefix)
        {
            _bucket = bucket;
            _prefix = prefix ?? string.Empty;
            if (_provider is not null)
            {
                if (string.IsNullOrEmpty(bucket.Bucketname))
                {
                    _provider.CachedItems = _provider.CreateStorageItemsFromListing(new FolderListing());
                    _provider.CachedUrl = _provider.URL();
                }
                else
                {
                    var listing = _provider.ListBucketContents(bucket, _prefix, CloudBrowserDockPaneView.OBJECT_TYPE.FILE);
                    _provider.CachedItems = _provider.CreateStorageItemsFromListing(listing);
                    var here = string.IsNullOrEmpty(_prefix)
                        ? new StorageItem(StorageItem.ITEM_TYPE.Bucket, bucket, string.Empty, 0, string.Empty)
                        : new StorageItem(StorageItem.ITEM_TYPE.Folder, bucket, _prefix, 0, string.Empty);
                    _provider.CachedUrl = _provider.BuildUrl(here);
                }
            }
            NotifyPropertyChanged(() => Items);
            NotifyPropertyChanged(() => CurrentUrl);
        }

        /// <summary>
        /// Lazily looks up the pane registered under _dockPaneID and caches it. This returns null
        /// until the framework has created the pane.
        /// </summary>
        public static CloudBrowserDockPaneViewModel Instance
        {
            get
            {
                if (instance == null)
                    instance = FrameworkApplication.DockPaneManager.Find(_dockPaneID) as CloudBrowserDockPaneViewModel;
                return instance;
            }
        }

        internal static void Show() => Instance?.Activate();
    }
}
