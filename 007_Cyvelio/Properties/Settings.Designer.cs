//------------------------------------------------------------------------------
// The add-in's user settings (Options page, licence mode, viewer URL), in the form the settings
// designer generates: each setting the add-in reads or writes, with its default.
//------------------------------------------------------------------------------

namespace Cyvelio.Properties {


    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {

        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default {
            get {
                return defaultInstance;
            }
        }

        // The viewer's index page; empty means the default (ApplicationSettingsViewModel.CalculateDefaultViewerURL).
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string WebBrowserIndexFile {
            get {
                return ((string)(this["WebBrowserIndexFile"]));
            }
            set {
                this["WebBrowserIndexFile"] = value;
            }
        }

        // Licence mode: false signs in to the licence server (DukeEntLicenseManager), true checks an offline JWT file.
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool UseCyvelioJwt {
            get {
                return ((bool)(this["UseCyvelioJwt"]));
            }
            set {
                this["UseCyvelioJwt"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string CyvelioJwtPath {
            get {
                return ((string)(this["CyvelioJwtPath"]));
            }
            set {
                this["CyvelioJwtPath"] = value;
            }
        }

        // The older OAuth licence flow (DukeLicenseManager): its identity provider and signer, none configured.
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string AuthzUri {
            get {
                return ((string)(this["AuthzUri"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string TokenUri {
            get {
                return ((string)(this["TokenUri"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string UserInfoUri {
            get {
                return ((string)(this["UserInfoUri"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ClientID {
            get {
                return ((string)(this["ClientID"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ClientSecret {
            get {
                return ((string)(this["ClientSecret"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string RedirectUri {
            get {
                return ((string)(this["RedirectUri"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string Scope {
            get {
                return ((string)(this["Scope"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string SignerKey {
            get {
                return ((string)(this["SignerKey"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ShowRememberMe {
            get {
                return ((bool)(this["ShowRememberMe"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool StoreAuthorization {
            get {
                return ((bool)(this["StoreAuthorization"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool AllowInsecureCerts {
            get {
                return ((bool)(this["AllowInsecureCerts"]));
            }
        }
    }
}
