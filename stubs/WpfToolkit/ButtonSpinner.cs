// Stand-in for the Extended WPF Toolkit's ButtonSpinner (Xceed.Wpf.Toolkit): a content control
// with an up and a down button beside its content; a click raises Spin with its direction.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public enum SpinDirection
    {
        Increase,
        Decrease,
    }

    public class SpinEventArgs : RoutedEventArgs
    {
        public SpinEventArgs(SpinDirection direction)
        {
            Direction = direction;
        }

        public SpinDirection Direction { get; }
    }

    public class ButtonSpinner : ContentControl
    {
        public event EventHandler<SpinEventArgs> Spin;

        public ButtonSpinner()
        {
            Template = CreateTemplate();
        }

        protected virtual void OnSpin(SpinEventArgs e)
        {
            Spin?.Invoke(this, e);
        }

        /// <summary>The content on the left, the up and down buttons stacked on the right.</summary>
        private static ControlTemplate CreateTemplate()
        {
            var grid = new FrameworkElementFactory(typeof(Grid));
            var contentColumn = new FrameworkElementFactory(typeof(ColumnDefinition));
            contentColumn.SetValue(ColumnDefinition.WidthProperty, new GridLength(1, GridUnitType.Star));
            var buttonColumn = new FrameworkElementFactory(typeof(ColumnDefinition));
            buttonColumn.SetValue(ColumnDefinition.WidthProperty, GridLength.Auto);
            grid.AppendChild(contentColumn);
            grid.AppendChild(buttonColumn);

            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            grid.AppendChild(content);

            var buttons = new FrameworkElementFactory(typeof(StackPanel));
            buttons.SetValue(Grid.ColumnProperty, 1);
            buttons.AppendChild(SpinButton("\u25B2", SpinDirection.Increase));
            buttons.AppendChild(SpinButton("\u25BC", SpinDirection.Decrease));
            grid.AppendChild(buttons);

            return new ControlTemplate(typeof(ButtonSpinner)) { VisualTree = grid };
        }

        private static FrameworkElementFactory SpinButton(string glyph, SpinDirection direction)
        {
            var button = new FrameworkElementFactory(typeof(RepeatButton));
            button.SetValue(ContentControl.ContentProperty, glyph);
            button.SetValue(Control.FontSizeProperty, 7.0);
            button.SetValue(Control.PaddingProperty, new Thickness(2, 0, 2, 0));
            // Every click raises Spin unconditionally. The toolkit's ButtonSpinner has AllowSpin
            // and ValidSpinDirection, which can disable a button; this stub has neither, so
            // neither button is ever disabled.
            button.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((sender, e) =>
            {
                if ((sender as FrameworkElement)?.TemplatedParent is ButtonSpinner spinner)
                    spinner.OnSpin(new SpinEventArgs(direction));
            }));
            return button;
        }
    }
}
