namespace Cyvelio
{
    /// <summary>
    /// Interaction logic for CloudBrowserDockPaneView.xaml. This part holds what the data providers
    /// share with the view: the kind of entries a listing asks for and the path delimiter.
    /// </summary>
    public partial class CloudBrowserDockPaneView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// FOLDER lists folders only; FILE lists folders and files.
        /// </summary>
        public enum OBJECT_TYPE { FOLDER, FILE }

        public const char DELIMITER = '/';
    }
}
