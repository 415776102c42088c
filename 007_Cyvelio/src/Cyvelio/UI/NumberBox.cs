/*
 * A ribbon text box holding an integer Value that binds two-way by default. Keystrokes are
 * filtered to digits and minus signs, and the whole text is parsed and range-checked only when
 * focus leaves. Valid text goes into Value, whose change callback writes it back into Text;
 * invalid text shows a message and restores the last Value.
 */
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Dialogs;
using System;
using System.Windows;
using System.Windows.Input;

namespace Cyvelio.UI
{
    public class NumberBox : ActiproSoftware.Windows.Controls.Ribbon.Controls.TextBox
    {
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(
                "Value",
                typeof(int),
                typeof(NumberBox),
                new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged)
            );

        /// <summary>
        /// This runs only when Value actually changes, so Text gets normalized: "007" with Value 5
        /// becomes Value 7 and Text "7".
        /// </summary>
        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((NumberBox)d).Text = e.NewValue.ToString();
        }

        public int MinimumValue { get; set; } = int.MinValue;
        public int MaximumValue { get; set; } = int.MaxValue;

        public NumberBox()
        {
            PreviewTextInput += NumberBox_PreviewTextInput;
            LostFocus += NumberBox_LostFocus;
            // The change callback does not run for the default 0, so Text is filled here by hand.
            Text = Value.ToString();
        }

        public int Value
        {
            get => (int)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        private void NumberBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only the typed chunk is checked, and only for being a number or a minus sign; the
            // range of the whole text is checked when focus leaves.
            if (e.Text != "-" && !int.TryParse(e.Text, out _))
            {
                e.Handled = true;
            }
        }

        private bool IsNumericInputValid(string input)
        {
            return int.TryParse(input, out int value) && value >= MinimumValue && value <= MaximumValue;
        }

        private void NumberBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // With bounds 1 to 10, "12" fails here and Text reverts; a lone "-" fails the parse.
            if (!IsNumericInputValid(Text))
            {
                ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show($"Value must be between {MinimumValue} and {MaximumValue}.", "Invalid Value");
                Text = Value.ToString();
            }
            else
            {
                Value = Convert.ToInt32(Text);
            }
        }
    }
}
