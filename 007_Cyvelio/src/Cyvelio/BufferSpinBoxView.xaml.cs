/*
 * Code-behind for a buffer distance input. Pressing Enter in the text box, or clicking the
 * spinner, parses the text and sends a SET_BUFFER_DISTANCE toolbar event to the module.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using Xceed.Wpf.Toolkit;

namespace Cyvelio
{
  /// <summary>
  /// Interaction logic for BufferSpinBoxView.xaml
  /// </summary>
  public partial class BufferSpinBoxView : UserControl
  {
    /// <summary>
    /// Amount each spin adds or subtracts. minimum keeps its field default of 0.
    /// </summary>
    double step = 10;
    double minimum;
    public BufferSpinBoxView()
    {
      InitializeComponent();
    }

    private void scale()
    {

    }

    /// <summary>
    /// handles the key down event
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnKeyDownHandler(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Enter)
      {
        double v = 0;
        // Empty text counts as 0. Text that cannot be parsed ends the handler with no event.
        if (!string.IsNullOrEmpty(textBox.Text) && !double.TryParse(textBox.Text, out v)) return;
        var args = new ToolBarEventArgs()
        {
          EventType = ToolBarEvent.SET_BUFFER_DISTANCE,
          BufferDistance = v,
        };
        GroundModelModule.Current.HandleToolbarEvents(this, args);
      }
    }

    private void ButtonSpinner_Spin(object sender, SpinEventArgs e)
    {
      var spinner = (ButtonSpinner)sender;
      // The text box is taken from the spinner's Content rather than from the named field.
      var textBox = (TextBox)spinner.Content;
      double v = 0;
      if (!string.IsNullOrEmpty(textBox.Text) && !double.TryParse(textBox.Text, out v)) return;
      if (e.Direction == Xceed.Wpf.Toolkit.SpinDirection.Increase)
      {
        v = v + step;
      }
      else
      {
        v = v -step;
      }
      // Clamps at the floor. For example, 5 spun down by 10 gives -5, which becomes 0.
      if (v < minimum) v = minimum;
      // The event is sent only when the text changes, so spinning down while at 0 does nothing.
      if (v.ToString() != textBox.Text)
      {
        textBox.Text = v.ToString();
        var args = new ToolBarEventArgs()
        {
          EventType = ToolBarEvent.SET_BUFFER_DISTANCE,
          BufferDistance = v,
        };
        GroundModelModule.Current.HandleToolbarEvents(this, args);

      }
    }
  }

}
