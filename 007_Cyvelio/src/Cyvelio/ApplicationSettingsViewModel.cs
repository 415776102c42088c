using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Dialogs;
using Duende.IdentityModel.OidcClient;
using Cyvelio.Licensing.CyvelioJwt;
using Cyvelio.Properties;
using Cyvelio.UI.Licensing;
using Microsoft.Win32;
using System;
using System.Security;
using System.Windows;
using System.Windows.Input;

namespace Cyvelio {
    internal class ApplicationSettingsViewModel : ArcGIS.Desktop.Framework.Contracts.Page {

        private string orig_webbrowser_index_file;
        private string webbrowser_index_file;

        public ApplicationSettingsViewModel() {
            ResetBrowserUrlCmd = new RelayCommand(() => ExecutedResetBrowserUrlCmd(), () => CanExecutedResetBrowserUrlCmd(), true, true);
            BrowseJwtCmd = new RelayCommand(async () => await BrowseJwtAsync(), () => true, true, true);
            ViewJwtCmd = new RelayCommand(async () => await ViewJwtAsync(), () => !string.IsNullOrEmpty(_cyvelioJwtPath), true, true);
            GenerateMachineIdCmd = new RelayCommand(() => ExecutedGenerateMachineIdCmd(), () => true, true, true);
            CopyMachineIdCmd = new RelayCommand(() => ExecutedCopyMachineIdCmd(), () => !string.IsNullOrEmpty(_machineId), true, true);
        }

        private void ExecutedGenerateMachineIdCmd() {
            try {
                MachineId = MachineFingerprint.GetMachineId() ?? "(unavailable)";
            } catch (Exception ex) {
                MachineId = "(error: " + ex.Message + ")";
            }
        }

        private void ExecutedCopyMachineIdCmd() {
            if (string.IsNullOrEmpty(_machineId)) {
                return;
            }

            try {
                Clipboard.SetText(_machineId);
            } catch {
                // Clipboard access can fail briefly; silently ignore so the user doesn't see spurious errors.
            }
        }

        public static ICommand ResetBrowserUrlCmd;

        public void ExecutedResetBrowserUrlCmd() {
            WebBrowserIndexFile = CalculateDefaultViewerURL();
        }

        public bool CanExecutedResetBrowserUrlCmd() {
            return true;
        }

        public string WebBrowserIndexFile {
            get => webbrowser_index_file;
            set {
                SetProperty(ref webbrowser_index_file, value, () => WebBrowserIndexFile);
                IsModified = true;
            }
        }

        // Cyvelio-JWT licensing settings (see Cyvelio.Licensing.CyvelioJwt)
        private bool _useCyvelioJwt;
        public bool UseCyvelioJwt {
            get => _useCyvelioJwt;
            set {
                SetProperty(ref _useCyvelioJwt, value, () => UseCyvelioJwt);
                IsModified = true;
                RefreshExpiryWarning();
            }
        }

        private string _cyvelioJwtPath = string.Empty;
        public string CyvelioJwtPath {
            get => _cyvelioJwtPath;
            set {
                SetProperty(ref _cyvelioJwtPath, value ?? string.Empty, () => CyvelioJwtPath);
                IsModified = true;
                RefreshExpiryWarning();
            }
        }

        private string _expiryWarningText = string.Empty;
        public string ExpiryWarningText {
            get => _expiryWarningText;
            private set {
                SetProperty(ref _expiryWarningText, value, () => ExpiryWarningText);
                NotifyPropertyChanged("ExpiryWarningVisible");
            }
        }

        public bool ExpiryWarningVisible => !string.IsNullOrEmpty(_expiryWarningText);

        public ICommand BrowseJwtCmd { get; }
        public ICommand ViewJwtCmd { get; }
        public ICommand GenerateMachineIdCmd { get; }
        public ICommand CopyMachineIdCmd { get; }

        private string _machineId = string.Empty;
        public string MachineId {
            get => _machineId;
            private set => SetProperty(ref _machineId, value ?? string.Empty, () => MachineId);
        }

        private bool _origUseCyvelioJwt;
        private string _origCyvelioJwtPath = string.Empty;
        private DateTime? _origJwtFileMtimeUtc;

        protected override System.Threading.Tasks.Task CommitAsync() {
            if (!IsDirty()) {
                return System.Threading.Tasks.Task.FromResult(0);
            }

            var s = Settings.Default;

            if (webbrowser_index_file == CalculateDefaultViewerURL()) {
                s.WebBrowserIndexFile = string.Empty;
            } else {
                s.WebBrowserIndexFile = webbrowser_index_file;
            }
            s.UseCyvelioJwt = _useCyvelioJwt;
            s.CyvelioJwtPath = _cyvelioJwtPath;
            s.Save();

            if (JwtSettingsChanged()) {
                ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show("Cyvelio licensing settings have changed. Restart ArcGIS Pro for the changes to take effect.",
                    "Restart required");
            }

            return System.Threading.Tasks.Task.FromResult(0);
        }

        protected override System.Threading.Tasks.Task InitializeAsync() {
            var wb_index = GetViewerURLFromSettings();
            WebBrowserIndexFile = wb_index;
            orig_webbrowser_index_file = wb_index;

            // JWT settings (page-local; restart-required, no live apply)
            var s = Settings.Default;
            _useCyvelioJwt = s.UseCyvelioJwt;
            _cyvelioJwtPath = s.CyvelioJwtPath ?? string.Empty;
            NotifyPropertyChanged("UseCyvelioJwt");
            NotifyPropertyChanged("CyvelioJwtPath");

            _origUseCyvelioJwt = _useCyvelioJwt;
            _origCyvelioJwtPath = _cyvelioJwtPath;
            _origJwtFileMtimeUtc = SafeGetMtime(_cyvelioJwtPath);

            IsModified = false;

            RefreshExpiryWarning();

            return System.Threading.Tasks.Task.FromResult(true);
        }

        private static DateTime? SafeGetMtime(string path) {
            if (string.IsNullOrEmpty(path)) {
                return null;
            }
            try {
                return System.IO.File.Exists(path) ? System.IO.File.GetLastWriteTimeUtc(path) : (DateTime?)null;
            } catch {
                return null;
            }
        }

        // True when any user setting has been edited since Initialize captured the orig snapshot.
        // Used by CommitAsync to both decide whether to save and whether to show the restart prompt.
        private bool IsDirty() {
            if (orig_webbrowser_index_file != webbrowser_index_file) {
                return true;
            }
            return JwtSettingsChanged();
        }

        private bool JwtSettingsChanged() {
            if (_useCyvelioJwt != _origUseCyvelioJwt) {
                return true;
            }
            if (_cyvelioJwtPath != _origCyvelioJwtPath) {
                return true;
            }

            var current = SafeGetMtime(_cyvelioJwtPath);
            if (current.HasValue != _origJwtFileMtimeUtc.HasValue) {
                return true;
            }
            if (current.HasValue && _origJwtFileMtimeUtc.HasValue
                && current.Value != _origJwtFileMtimeUtc.Value) {
                return true;
            }

            return false;
        }

        private async void RefreshExpiryWarning() {
            ExpiryWarningText = string.Empty;

            if (!_useCyvelioJwt || string.IsNullOrEmpty(_cyvelioJwtPath)
                    || !System.IO.File.Exists(_cyvelioJwtPath)) {
                return;
            }

            try {
                var rawToken = (await System.IO.File.ReadAllTextAsync(_cyvelioJwtPath).ConfigureAwait(false)).Trim();

                var publicKeyPem = LoadEmbeddedPublicKey();
                var verifier = new CyvelioJwtVerifier(publicKeyPem,
                    new DelegateMachineIdProvider(() => MachineFingerprint.GetMachineId()));

                var result = await verifier.VerifyAsync(rawToken).ConfigureAwait(false);

                if (!result.IsValid && result.Claims?.Expiry is { } expiredAt && DateTimeOffset.UtcNow >= expiredAt) {
                    ExpiryWarningText = $"Token expired on {expiredAt.LocalDateTime:yyyy-MM-dd}";
                    return;
                }

                if (result.IsValid && result.Claims?.Expiry is { } expiry) {
                    var days = (int)(expiry - DateTimeOffset.UtcNow).TotalDays;
                    if (days <= 7) {
                        ExpiryWarningText = $"Token expires in {Math.Max(days, 0)} day{(days == 1 ? "" : "s")}";
                    }
                }
            } catch {
                // Unreadable or invalid token: leave no warning.
            }
        }

        private static string LoadEmbeddedPublicKey() {
            using var stream = typeof(ApplicationSettingsViewModel).Assembly
                .GetManifestResourceStream("PelriZa.Licensing.CyvelioJwt.cyvelio-public.pem")
                ?? throw new InvalidOperationException("Embedded resource 'PelriZa.Licensing.CyvelioJwt.cyvelio-public.pem' not found");
            using var reader = new System.IO.StreamReader(stream);
            return reader.ReadToEnd();
        }

        private async System.Threading.Tasks.Task BrowseJwtAsync() {
            var dlg = new OpenFileDialog {
                Title = "Select Cyvelio JWT file",
                Filter = "JWT files (*.jwt;*.txt)|*.jwt;*.txt|All files (*.*)|*.*",
                CheckFileExists = true
            };

            if (dlg.ShowDialog() != true) {
                return;
            }

            var picked = dlg.FileName;
            var (result, rawPayloadJson) = await VerifyFileAsync(picked);

            var viewDlg = new JwtViewDialog(result, JwtViewDialog.Mode.BrowseValidate, rawPayloadJson) {
                Owner = Application.Current?.MainWindow
            };

            if (viewDlg.ShowDialog() == true) {
                CyvelioJwtPath = picked;
            }
        }

        private async System.Threading.Tasks.Task ViewJwtAsync() {
            if (string.IsNullOrEmpty(_cyvelioJwtPath)) {
                return;
            }

            if (!System.IO.File.Exists(_cyvelioJwtPath)) {
                var missingViewDlg = new JwtViewDialog(
                    new VerificationResult(false, "File not found — the path is stale; please browse for a new token.", null),
                    JwtViewDialog.Mode.View, null) {
                    Owner = Application.Current?.MainWindow
                };
                missingViewDlg.ShowDialog();
                return;
            }

            var (result, rawPayloadJson) = await VerifyFileAsync(_cyvelioJwtPath);

            var viewDlg = new JwtViewDialog(result, JwtViewDialog.Mode.View, rawPayloadJson) {
                Owner = Application.Current?.MainWindow
            };
            viewDlg.ShowDialog();
        }

        private static async System.Threading.Tasks.Task<(VerificationResult, string)> VerifyFileAsync(string path) {
            try {
                var rawToken = (await System.IO.File.ReadAllTextAsync(path).ConfigureAwait(false)).Trim();
                var parts = rawToken.Split('.');
                var rawPayloadJson = parts.Length == 3 ? DecodeBase64UrlToJson(parts[1]) : null;
                var publicKeyPem = LoadEmbeddedPublicKey();
                var verifier = new CyvelioJwtVerifier(publicKeyPem,
                    new DelegateMachineIdProvider(() => MachineFingerprint.GetMachineId()));
                var result = await verifier.VerifyAsync(rawToken).ConfigureAwait(false);
                return (result, rawPayloadJson);
            } catch (Exception ex) {
                return (new VerificationResult(false, "Could not read token: " + ex.Message, null), null);
            }
        }

        /// <summary>
        /// Decodes a base64url JWT segment (e.g. the payload) to its JSON text, or null if it cannot be decoded.
        /// </summary>
        private static string DecodeBase64UrlToJson(string segment) {
            try {
                var s = segment.Replace('-', '+').Replace('_', '/');
                switch (s.Length % 4) {
                    case 2: s += "=="; break;
                    case 3: s += "="; break;
                }
                return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(s));
            } catch {
                return null;
            }
        }

        private static bool IsDebug() {
#if DEBUG
            return true;
#else
            return false;
#endif
        }

        // static to not require instatiation to call outside of this class
        public static string GetViewerURLFromSettings() {
            var wb_index = Settings.Default.WebBrowserIndexFile;

            if (string.IsNullOrEmpty(wb_index)) {
                wb_index = CalculateDefaultViewerURL();
            }

            return wb_index;
        }

        public static string CalculateDefaultViewerURL() {
            return "https://CyvelioContent/index.html";
        }

        protected override void Uninitialize() {
        }
    }
}
