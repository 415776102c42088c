/*
 * A ribbon text box that refuses typed or pasted text unless the whole text after the edit would
 * parse as a finite number in the current culture. Both handlers build that resulting text by
 * replacing the current selection with the new input and hand it to IsNumericInputValid; typed
 * input is blocked by marking the event handled, pasted input by cancelling the paste.
 */
using System.Windows;
using System.Windows.Input;

namespace Cyvelio.UI
{
    /// <summary>
    /// A text box that only accepts numeric input.
    /// </summary>
    public class NumericBox : ActiproSoftware.Windows.Controls.Ribbon.Controls.TextBox
    {
        public NumericBox()
        {
            MinHeight = 20;
            PreviewTextInput += NumericBox_PreviewTextInput;
            DataObject.AddPastingHandler(this, NumericBox_Paste);
        }

        private void NumericBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Example: Text "12.5" with the caret at 2 and nothing selected, typing "3" gives
            // "123.5", which is accepted.
            string proposedText = Text.Remove(SelectionStart, SelectionLength).Insert(SelectionStart, e.Text);

            if (!IsNumericInputValid(proposedText))
            {
                e.Handled = true;
            }
        }

        private void NumericBox_Paste(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                string pastedText = (string)e.DataObject.GetData(typeof(string));
                string proposedText = Text.Remove(SelectionStart, SelectionLength).Insert(SelectionStart, pastedText);

                if (!IsNumericInputValid(proposedText))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                // Pastes that carry no string data are always refused.
                e.CancelCommand();
            }
        }

        private bool IsNumericInputValid(string input)
        {
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            try
            {
                var x = System.Convert.ToDouble(input, culture);
                // Text that parses to NaN or infinity is still refused.
                if (double.IsFinite(x)) return true;
                return false;
            }
            catch
            {
                return false;
            }

        }

    }
}
