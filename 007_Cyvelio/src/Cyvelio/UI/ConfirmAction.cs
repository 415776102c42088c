using System.Windows;
using System.Windows.Controls;

namespace Cyvelio.UI {
    public class ConfirmAction {
        /// <summary>
        /// Displays a confirmation dialog with Yes and No buttons.
        /// </summary>
        /// <param name="message">The message to display in the dialog.</param>
        /// <param name="title">The title of the dialog window.</param>
        /// <returns>True if the user clicks Yes; otherwise, false.</returns>
        public static bool ShowConfirmationDialog(string message, string title = "Cyvelio") {
            // Show blocks until the user answers. Closing the box without choosing counts as No,
            // since only Yes returns true.
            var result = MessageBox.Show(
                message,
                title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            return result == MessageBoxResult.Yes;
        }
    }
}
