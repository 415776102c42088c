/*
 * Shows the window settings dialog with a view model built from the owning chrome pane and info
 * bar, and closes when that view model raises CloseRequested. Once loaded, it centers over the
 * owner's content area, or over the Owner window when those bounds are empty.
 */
using ArcGIS.Desktop.Framework.Controls;
using System.Windows;

namespace Cyvelio;

/// <summary>
/// Interaction logic for WindowSettingsDialog.xaml
/// </summary>
internal partial class WindowSettingsDialog : ProWindow
{
    public WindowSettingsDialog(ChromePaneViewModel owner, InfoBarViewModel infoBar)
    {
        InitializeComponent();

        var viewModel = new WindowSettingsViewModel(owner, infoBar);
        viewModel.CloseRequested += () => Close();
        DataContext = viewModel;

        // Centering waits for Loaded because ActualWidth and ActualHeight are zero before layout.
        Loaded += (s, e) =>
        {
            // Center over the Content area of the window (below the header)
            var contentBounds = owner.GetContentScreenBounds();
            if (!contentBounds.IsEmpty)
            {
                // Get DPI scale to convert device pixels to WPF pixels
                var source = System.Windows.PresentationSource.FromVisual(this);
                if (source != null)
                {
                    var dpiScaleX = source.CompositionTarget.TransformFromDevice;
                    // Only the corner is converted: at 150% scaling, a device corner of (1500,
                    // 300) becomes (1000, 200) in WPF units, while the bounds' width and height
                    // are used unconverted.
                    var screenPos = dpiScaleX.Transform(contentBounds.TopLeft);
                    Left = screenPos.X + (contentBounds.Width - ActualWidth) / 2;
                    Top = screenPos.Y + (contentBounds.Height - ActualHeight) / 2;
                }
                else
                {
                    Left = contentBounds.X + (contentBounds.Width - ActualWidth) / 2;
                    Top = contentBounds.Y + (contentBounds.Height - ActualHeight) / 2;
                }
            }
            else if (Owner != null)
            {
                Left = Owner.Left + (Owner.Width - ActualWidth) / 2;
                Top = Owner.Top + (Owner.Height - ActualHeight) / 2;
            }
        };
    }

}
