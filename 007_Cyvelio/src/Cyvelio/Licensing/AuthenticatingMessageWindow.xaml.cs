/*
 * A WPF window whose code-behind only loads its XAML layout and closes the window when the cancel
 * button is clicked.
 */
using System.Windows;
using System.Windows.Controls;

namespace Cyvelio.Licensing
{
    /// <summary>
    /// Interaction logic for AuthenticatingMessageWindow.xaml
    /// </summary>
    public partial class AuthenticatingMessageWindow : Window
    {
        public AuthenticatingMessageWindow()
        {
            InitializeComponent();
        }


        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
