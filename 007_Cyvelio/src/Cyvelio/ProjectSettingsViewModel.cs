/*
 * Options page that loads the save-scene flag from the module's current settings, tracks whether
 * the user changed it, and writes it back on commit. InitializeAsync records the baseline that
 * IsDirty compares against.
 */
using ArcGIS.Desktop.Framework.Contracts;
using System.Threading.Tasks;

namespace Cyvelio
{
    internal class ProjectSettingsViewModel : Page
    {
        private bool _origSaveScene = true;

        private bool _saveScene = true;

        public bool SaveScene
        {
            get
            {
                return _saveScene;
            }
            set
            {
                // SetProperty returns true only when the value actually changes, so only real
                // edits mark the page as modified.
                if (SetProperty(ref _saveScene, value, () => SaveScene))
                    IsModified = true;
            }
        }

        private bool IsDirty()
        {
            if (_origSaveScene != SaveScene)
                return true;

            return false;
        }

        protected override Task InitializeAsync()
        {
            ProjectSettingsData_3 _projectSettingsData = GroundModelModule.Current.projectSettingsData;

            SaveScene = _projectSettingsData.SaveScene;
            _origSaveScene = _projectSettingsData.SaveScene;

            return Task.FromResult(0);
        }

        protected override Task CommitAsync()
        {
            // Compares against the loaded baseline, so turning the option off and back on writes
            // nothing and leaves the project clean.
            if(IsDirty()) {
                GroundModelModule.Current.projectSettingsData.SaveScene = SaveScene;
                ArcGIS.Desktop.Core.Project.Current.SetDirty(true);
            }
            return Task.FromResult(0);
        }

        protected override void Uninitialize()
        {
        }
    }
}
