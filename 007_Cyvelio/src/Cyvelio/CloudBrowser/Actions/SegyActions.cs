/*
 * Provides two context-menu items for seismic files: opening a single SEG-Y or VDS file in the
 * scanner, and sending SEG-Y files to the VDS conversion dockpane. Each DelegateCommand pairs an
 * execute handler with a can-execute check that tests the lowercased file extension of the URLs in
 * ActionArgs. Execute handlers call RegisterToLookup on the arguments before handing the
 * connection and URLs to a view model singleton. RegisterActions appends the lazily created
 * singleton's items to a menu.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Cyvelio.SEGYScanner;
using ArcGIS.Desktop.Framework.Dialogs;

namespace Cyvelio.CloudBrowser.Actions
{
    internal class SegyActions
    {
        private static SegyActions? _instance;
        private readonly List<string> _allowed_segy_suffixes = [".segy", ".sgy"];
        private readonly List<string> _allowed_vds_suffixes = [".vds"];
        private MenuItem _segyScannerAct;
        private MenuItem _segy2VdsAct;

        public SegyActions()
        {
            _segyScannerAct = new MenuItem
            {
                Header = "View in scanner",
                Command = new DelegateCommand(ViewInScannerExecute, ViewInScannerCanExecute)
            };

            _segy2VdsAct = new MenuItem
            {
                Header = "Convert to VDS",
                Command = new DelegateCommand(Segy2VdsExecute, Segy2VdsCanExecute) 
            };
        }

        /// <summary>
        /// Every URL must end in .segy or .sgy, and one other extension disables conversion; for
        /// example, a.sgy with b.vds gives false. An empty list passes here, and Segy2VdsExecute
        /// then returns without acting.
        /// </summary>
        private bool Segy2VdsCanExecute(object? arg)
        {
            if (arg is not ActionArgs args)
                return false;
            foreach(var url in args.Urls)
            {
                var extension = CloudUtils.GetFileExtension(url).ToLower();
                if (!_allowed_segy_suffixes.Contains(extension))
                    return false;
            }
            return true;
        }

        private void Segy2VdsExecute(object? obj)
        {
            if (obj is not ActionArgs args || args.Urls.Count == 0)
                return;
            args.RegisterToLookup();
            var dp = ConvertSegyToVdsDockpaneViewModel.Instance;
            dp.SelectedInputConnection = args.ConnectionConfig;
            // The dockpane receives the full list and preselects the first URL.
            dp.InputFileOrUrls = new(args.Urls);
            dp.SelectedInputFileOrUrl = args.Urls.First();
            ConvertSegyToVdsDockpaneViewModel.Show();
        }

        public List<MenuItem> Items => [_segyScannerAct, _segy2VdsAct];

        // Methods
        private bool ViewInScannerCanExecute(object? arg)
        {
            if (arg is not ActionArgs args)
                return false;
            // The scanner takes exactly one file, so a multi-selection disables this item; .segy,
            // .sgy and .vds are accepted.
            if (args.Urls.Count != 1)
                return false;

            var extension = CloudUtils.GetFileExtension(args.Urls.First()).ToLower();
            return _allowed_segy_suffixes.Contains(extension) || _allowed_vds_suffixes.Contains(extension);
        }

        private void ViewInScannerExecute(object? obj)
        {
            if (obj is null)
                return;
            if (obj is not ActionArgs arg)
                return;
            var url = arg.Urls.First();

            arg.RegisterToLookup();
            var scanner = SEGYScannerViewModel.Instance;
            // When no scanner view model is open, the user is asked to open one and the file is
            // not loaded.
            if (scanner is null)
            {
                ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show("Please open a Seismic Scanner", "Cyvelio", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            scanner.SetSEGYFilename(url, arg.ConnectionConfig);
            scanner.Activate();
        }

        public static SegyActions Instance => _instance ??= new SegyActions();

        public static void RegisterActions(ContextMenu menu)
        {
            if (menu is null)
                return;
            foreach (var item in Instance.Items)
            {
                menu.Items.Add(item);
            }
        }
    }
}
