// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Framework.Contracts.ComboBox and
// ComboBoxItem): a DAML combo box keeping its items and selection.
using System.Collections.ObjectModel;

namespace ArcGIS.Desktop.Framework.Contracts
{
    public abstract class ComboBox : PlugIn
    {
        private object? _selectedItem;

        public ObservableCollection<object> ItemCollection { get; } = new ObservableCollection<object>();

        public void Add(ComboBoxItem item)
        {
            ItemCollection.Add(item);
        }

        /// <summary>Selecting another item tells the combo box through OnSelectionChange.</summary>
        public object? SelectedItem
        {
            get => _selectedItem;
            set
            {
                if (Equals(_selectedItem, value))
                    return;
                _selectedItem = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(SelectedIndex));
                OnSelectionChange(value as ComboBoxItem);
            }
        }

        public int SelectedIndex
        {
            get => _selectedItem == null ? -1 : ItemCollection.IndexOf(_selectedItem);
            set => SelectedItem = value >= 0 && value < ItemCollection.Count ? ItemCollection[value] : null;
        }

        protected virtual void OnSelectionChange(ComboBoxItem item)
        {
        }
    }

    public class ComboBoxItem
    {
        public ComboBoxItem(string text)
            : this(text, null, null)
        {
        }

        /// <param name="icon">an image source (WPF); kept as object so the item needs no WPF.</param>
        public ComboBoxItem(string text, object? icon, string? tooltip)
        {
            Text = text;
            Icon = icon;
            Tooltip = tooltip;
        }

        public string Text { get; }
        public object? Icon { get; }
        public string? Tooltip { get; }

        public override string ToString() => Text;
    }
}
