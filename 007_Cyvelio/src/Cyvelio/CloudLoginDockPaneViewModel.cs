/*
 * Dock pane view model that lists the stored cloud connections and carries the commands that act
 * on them. Each connection is wrapped in a small binding object that holds both its config and the
 * connection service. Whenever the service raises ServiceChanged, the list is rebuilt from the
 * service's Connections on the UI dispatcher, and the last entry is selected. Add and edit open a
 * CloudLoginDialog. Delete removes the connection from the list and the service, then saves.
 * Connect passes the chosen config to the cloud browser pane and activates that pane.
 */
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using Cyvelio.Models;
using Cyvelio.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Cyvelio
{
    internal class CloudConnectionViewModel : PropertyChangedBase
    {
        private readonly ICloudConnectionConfig _config;
        private readonly ICloudConnectionService _service;

        public CloudConnectionViewModel(ICloudConnectionConfig config, ICloudConnectionService service)
        {
            _config = config;
            _service = service;
        }

        //passthrough properties from config
        public string Title => _config.Title;
        public string Description => _config.Description;
        public bool IsConnected => _config.IsConnected;
        public Guid Id => _config.Id;

        //derived properties - resolve default at binding time
        public bool IsDefault => _service.GetDefault()?.Id == _config.Id;

        //core access
        public ICloudConnectionConfig RawConfig => _config;
    }

    /// <summary>
    /// Only the DockPaneManager instance found through Instance is used; the view binds to it and
    /// other code reaches it statically.
    /// </summary>
    internal class CloudLoginDockPaneViewModel : DockPane
    {
        private const string _dockPaneID = "Cyvelio_CloudLoginDockPane";
        private static CloudLoginDockPaneViewModel instance;

        public ICommand AddConnectionCmd { get; set; }
        public ICommand ConnectCmd { get; set; }
        public ICommand EditConnectionConfigCmd { get; set; }
        public ICommand DeleteConnectionConfigCmd { get; set; }
        public ICommand SetDefaultConnectionConfigCmd { get; set; }

        private ObservableCollection<CloudConnectionViewModel> _connections;
        public ObservableCollection<CloudConnectionViewModel> Connections
        {
            get { return _connections; }
            set { SetProperty(ref _connections, value, () => Connections); }
        }

        private CloudConnectionViewModel _selectedCloudConnectionConfig;
        public CloudConnectionViewModel SelectedCloudConnectionConfig
        {
            get { return _selectedCloudConnectionConfig; }
            set { SetProperty(ref _selectedCloudConnectionConfig, value, () => SelectedCloudConnectionConfig); }
        }

        private readonly ICloudConnectionService _cloudConnectionService;

        public CloudLoginDockPaneViewModel()
        {
            // The ServiceChanged subscription is made only when resolution succeeds, so no handler
            // is attached without a service.
            _cloudConnectionService = GroundModelCore.Resolve<ICloudConnectionService>();
            if(_cloudConnectionService != null)
            {
                _cloudConnectionService.ServiceChanged += RefreshConnections;
            }

            Connections = new ObservableCollection<CloudConnectionViewModel>();
            AddConnectionCmd = new DelegateCommand(AddConnectionCmdExecute);
            ConnectCmd = new DelegateCommand(ConnectCmdExecute);
            EditConnectionConfigCmd = new DelegateCommand(EditConnectionConfigCmdExecute);
            DeleteConnectionConfigCmd = new DelegateCommand(DeleteConnectionConfigCmdExecute);
            SetDefaultConnectionConfigCmd = new DelegateCommand(SetDefaultConnectionCmdExecute, SetDefaultConnectionConfigCmdCanExecute);

            // The first fill runs through the same handler used for service changes; sender and
            // args are unused there, so nulls are passed.
            RefreshConnections(null, null);
        }

        /// <summary>
        /// Disables Set Default for anything that is not a wrapper, for the current default, and
        /// for connections whose provider is Disconnected.
        /// </summary>
        private bool SetDefaultConnectionConfigCmdCanExecute(object arg)
        {
            var config = arg as CloudConnectionViewModel;
            if (config == null)
                return false;
            return !config.IsDefault && config.RawConfig.Provider != CloudProvider.Disconnected;
        }

        private void SetDefaultConnectionCmdExecute(object obj)
        {
            var vm = obj as CloudConnectionViewModel;
            if (vm == null)
                return;
            _cloudConnectionService.SetDefault(vm.RawConfig);
        }

        /// <summary>
        /// Matches by Id rather than by reference, because every refresh builds new wrapper
        /// objects; with no match, the selection is cleared to null.
        /// </summary>
        public void SetSelectedConnection(ICloudConnectionConfig config)
        {
            if (config == null)
                return;

            SelectedCloudConnectionConfig = Connections.FirstOrDefault(c => c.RawConfig.Id == config.Id);
        }

        /// <summary>
        /// Only the raw config is passed on; the browser pane receives it before it is activated.
        /// </summary>
        private void ConnectCmdExecute(object obj)
        {
            var vm = obj as CloudConnectionViewModel;
            if (vm == null)
                return;

            var config = vm.RawConfig;
            CloudBrowserDockPaneViewModel.Instance.SelectedConnectionConfig = config;
            CloudBrowserDockPaneViewModel.Instance?.Activate();
        }

        /// <summary>
        /// Runs on the thread pool, then marshals back with Dispatcher.Invoke, because the
        /// ObservableCollection is bound to the UI and may be changed only on the dispatcher
        /// thread.
        /// </summary>
        private void RefreshConnections(object sender, ServiceChangedEventArgs e)
        {
            System.Threading.Tasks.Task.Run(() => {
                Application.Current.Dispatcher.Invoke(() => {
                    Connections.Clear();

                    foreach (var kvp in _cloudConnectionService.Connections)
                    {
                        // Disconnected entries are never shown, which matches the Set Default rule
                        // that excludes them.
                        if (kvp.Value.Provider != CloudProvider.Disconnected)
                            Connections.Add(new CloudConnectionViewModel(kvp.Value, _cloudConnectionService));
                    }
                    // Selects the last added wrapper, for example C from A, B, C; an empty list
                    // sets the selection to null.
                    SelectedCloudConnectionConfig = Connections.LastOrDefault();
                });
            });
        }

        private void EditConnectionConfigCmdExecute(object obj)
        {
            var cloudConnectionViewModel = obj as CloudConnectionViewModel;
            if (cloudConnectionViewModel == null)
                return;

            // The dialog is modal and filled from the existing config; the list is not refreshed
            // here.
            var cloudLoginWindow = new CloudLoginDialog();
            cloudLoginWindow.UpdateFromConnectionConfig(cloudConnectionViewModel.RawConfig);
            cloudLoginWindow.ShowDialog();
        }

        private void DeleteConnectionConfigCmdExecute(object obj)
        {
            var cloudConnectionViewModel = obj as CloudConnectionViewModel;
            if (cloudConnectionViewModel == null)
                return;

            // The wrapper is removed from the visible list first, then the config is removed from
            // the service and the change is persisted with Save.
            Connections.Remove(cloudConnectionViewModel);
            var cloudConnectionService = GroundModelCore.Resolve<ICloudConnectionService>();
            cloudConnectionService.Remove(cloudConnectionViewModel.RawConfig);
            cloudConnectionService.Save();
        }

        private void AddConnectionCmdExecute(object obj)
        {
            var cloudLoginWindow = new CloudLoginDialog();
            cloudLoginWindow.ShowDialog();
        }

        /// <summary>
        /// Looked up lazily through the DockPaneManager and cached once found; while the lookup
        /// gives null, each read tries again.
        /// </summary>
        public static CloudLoginDockPaneViewModel Instance
        {
            get
            {
                if (instance == null)
                    instance = FrameworkApplication.DockPaneManager.Find(_dockPaneID) as CloudLoginDockPaneViewModel;
                return instance;
            }
        }

        /// <summary>
        /// Does nothing when the pane cannot be found, because of the null-conditional call.
        /// </summary>
        internal static void Show() => Instance?.Activate();
    }

    internal class CloudLoginDockPane_ShowButton : Button
    {
        protected override void OnClick()
        {
            CloudLoginDockPaneViewModel.Show();
        }
    }
}
