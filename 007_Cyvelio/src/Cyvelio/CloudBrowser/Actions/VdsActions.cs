/*
 * Provides three context-menu items for VDS data: converting volumes to features, copying VDS
 * files out, and uploading into a selected folder. Commands read ActionArgs and fill a dockpane
 * view model singleton with the connection and URLs before showing it. Which import dockpane opens
 * depends on whether GetVdsInfo reports the first URL as 2D or 3D. GetVdsInfo probes a URL by
 * opening an OpenVDS reader and stores the outcome in _readerCache, so later checks for the same
 * URL reuse it. RegisterActions appends the lazily created singleton's items to a menu.
 */
using Cyvelio.OpenVds;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;

namespace Cyvelio.CloudBrowser.Actions
{
    public class VdsActions
    {
        static VdsActions? _instance;
        public VdsActions()
        {
            _importVdsAction = new MenuItem
            {
                Header = "Convert To Features",
                Command = new DelegateCommand(ImportVdsExecute, VdsCanExecute),
            };
            _downloadVdsAction = new MenuItem
            {
                Header = "Copy VDS",
                Command = new DelegateCommand(DownloadVdsExecute, VdsCanExecute),
            };
            _uploadVdsAction = new MenuItem
            {
                Header = "Upload VDS",
                Command = new DelegateCommand(UploadVdsExecute, UploadVdsCanExecute),
            };
        }



        /// <summary>
        /// Enabled only for one selected URL ending in "/" that does not open as 2D or 3D VDS, so a
        /// plain folder qualifies as an upload target while a VDS dataset addressed as a folder
        /// does not. Because it calls GetVdsInfo, evaluating it can open an OpenVDS reader on a
        /// cache miss.
        /// </summary>
        private bool UploadVdsCanExecute(object? arg)
        {
            if (arg is not ActionArgs args)
                return false;
            if (args.Urls.Count != 1)
                return false;
            if (!args.Urls.First().EndsWith("/"))
                return false;
            var vdsInfo = GetVdsInfo(args.Urls.First(), args.ConnectionConfig.GetConnectionString());
            if (vdsInfo == VdsInfo.ThreeDimension || vdsInfo == VdsInfo.TwoDimension)
                return false;
            return true;
        }

        private void UploadVdsExecute(object? obj)
        {
            if (obj is not ActionArgs args)
                return;
            args.RegisterToLookup();
            var dp = VdsCopyDockPaneViewModel.Instance;
            // Upload uses the selection only as the destination, so the source fields are cleared;
            // DownloadVdsExecute does the reverse.
            dp.SourceVdsUrls = null;
            dp.SelectedSourceConnection = null;
            dp.OutputFolder = args.Urls.First();
            dp.SelectedDestinationConnection = args.ConnectionConfig;
            VdsCopyDockPaneViewModel.Show();
        }

        private void DownloadVdsExecute(object? obj)
        {
            if (obj is not ActionArgs args)
                return;
            args.RegisterToLookup();
            var dp = VdsCopyDockPaneViewModel.Instance;
            dp.SourceVdsUrls = new(args.Urls);
            dp.SelectedSourceConnection = args.ConnectionConfig;
            dp.OutputFolder = null;
            dp.SelectedDestinationConnection = null; 
            VdsCopyDockPaneViewModel.Show();
        }

        VdsInfo GetVdsInfo(string url, string connectionString)
        {
            // Only a PendingCheck result triggers a probe. Afterwards the stored value is
            // TwoDimension, ThreeDimension, or NonVds when opening the reader throws, so a URL
            // that fails is not retried while its entry is cached.
            if (_readerCache.Get(url) == VdsInfo.PendingCheck)
            {
                VdsInfo vds = VdsInfo.PendingCheck;
                try
                {
                    using var reader = new OpenVDSReader(url, connectionString);
                    vds = reader.Is2D() ? VdsInfo.TwoDimension : VdsInfo.ThreeDimension;
                }
                catch (Exception)
                {
                    vds = VdsInfo.NonVds;
                }
                _readerCache.Add(url, vds);
            }
           
            return _readerCache.Get(url);
        }

        public List<MenuItem> Items =>
        [
            _importVdsAction,
            _downloadVdsAction,
            _uploadVdsAction
        ];
        readonly MenuItem _importVdsAction;
        readonly MenuItem _downloadVdsAction;
        readonly MenuItem _uploadVdsAction;

        readonly string _vdsSuffix = ".vds";
        CacheService<string, VdsInfo> _readerCache = new(3600);

        /// <summary>
        /// Requires at least one URL, and every URL's lowercased extension must equal .vds; Copy
        /// VDS and Convert To Features share this check. For example, x.VDS passes, while x.vds
        /// with y.segy fails.
        /// </summary>
        private bool VdsCanExecute(object? arg)
        {
            if (arg is not ActionArgs args)
                return false;

            if (args.Urls.Count < 1)
                return false;

            foreach(var url in args.Urls)
            {
                if (!string.Equals(CloudUtils.GetFileExtension(url).ToLower(), _vdsSuffix))
                    return false;
            }
            return true;
        }

        private void ImportVdsExecute(object? obj)
        {
            if (obj is not ActionArgs args)
                return;

            args.RegisterToLookup();
            // Only the first URL is probed, and all selected URLs go to the dockpane chosen by its
            // dimension; a NonVds result opens nothing.
            var vdsInfo = GetVdsInfo(args.Urls.First(), args.ConnectionConfig.GetConnectionString());
            if (vdsInfo == VdsInfo.ThreeDimension)
            {
                var dp = ImportZGYDockpaneViewModel.Instance;
                dp.SelectedSourceConnection = args.ConnectionConfig;
                dp.InputVolumes = [.. args.Urls];
                if(dp.InputVolumes.Count > 0)
                {
                    dp.SelectedInputVolume = dp.InputVolumes.FirstOrDefault();
                }
                ImportZGYDockpaneViewModel.Show();
            }
            else if(vdsInfo == VdsInfo.TwoDimension)
            {
                var dp = ImportSeismic2DDockpaneViewModel.Instance;
                dp.SelectedSourceConnection = args.ConnectionConfig;
                dp.VdsInputs = new ObservableCollection<string>(args.Urls);
                if (dp.VdsInputs.Count > 0)
                {
                    dp.SelectedVdsInput = dp.VdsInputs.FirstOrDefault();
                }
                ImportSeismic2DDockpaneViewModel.Show();
            }
        }


        // Static members
        public static VdsActions Instance => _instance ??= new VdsActions();

        public static void RegisterActions(ContextMenu menu)
        {
            if (menu is null)
                return;
            foreach (var item in Instance.Items)
            {
                menu.Items.Add(item);
            }
        }

        /// <summary>
        /// Results are stored per URL in _readerCache; PendingCheck marks a URL not yet probed.
        /// </summary>
        enum VdsInfo
        {
            PendingCheck,
            TwoDimension,
            ThreeDimension,
            NonVds
        }
    }
}
