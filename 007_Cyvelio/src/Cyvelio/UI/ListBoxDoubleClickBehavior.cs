/*
 * Adds an attached DoubleClickCommand property for ListBox, so XAML can bind a command to a
 * double-click. Setting the property hooks MouseDoubleClick, and the handler later reads the
 * current command from the list box and runs it with the selected item.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Cyvelio.UI {
    public static class ListBoxDoubleClickBehavior {
        public static readonly DependencyProperty DoubleClickCommandProperty =
            DependencyProperty.RegisterAttached(
                "DoubleClickCommand",
                typeof(ICommand),
                typeof(ListBoxDoubleClickBehavior),
                new PropertyMetadata(null, OnDoubleClickCommandChanged));

        public static ICommand GetDoubleClickCommand(ListBox listBox) =>
            (ICommand)listBox.GetValue(DoubleClickCommandProperty);

        public static void SetDoubleClickCommand(ListBox listBox, ICommand value) =>
            listBox.SetValue(DoubleClickCommandProperty, value);

        private static void OnDoubleClickCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (d is ListBox listBox) {
                // Removing before adding keeps each list box subscribed once, however often the
                // property changes; the handler stays attached when the command is reset to null.
                listBox.MouseDoubleClick -= ListBox_MouseDoubleClick;
                listBox.MouseDoubleClick += ListBox_MouseDoubleClick;
            }
        }

        private static void ListBox_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            var listBox = (ListBox)sender;
            var cmd = GetDoubleClickCommand(listBox);
            // SelectedItem is null when nothing is selected, and that null is passed unchanged to
            // CanExecute and Execute.
            if (cmd != null && cmd.CanExecute(listBox.SelectedItem)) {
                cmd.Execute(listBox.SelectedItem);
            }
        }
    }
}
