/*
 * A WPF control that sets a Z scale from a text box, either when Enter is pressed or when the
 * attached spinner steps the value. Each path parses the text and sends a SET_Z_SCALE toolbar
 * event to GroundModelModule.Current.
 */
using Cyvelio;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Xceed.Wpf.Toolkit;

namespace Cyvelio
{
  public partial class SpinBoxView : UserControl
  {
    private double minimum = 0.5;
    private double step = 0.5;

    public SpinBoxView()
    {
      InitializeComponent();
    }

    private void scale()
    {
    }


    private void OnKeyDownHandler(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Enter)
      {
        double y = 0.0;
        // Empty text leaves y at 0.0 and still sends an event; text that does not parse ends the
        // handler without one. This path does not apply the minimum.
        if (!string.IsNullOrEmpty(this.textBox.Text) && !double.TryParse(this.textBox.Text, out y))
          return;
        y.ToString();
        ToolBarEventArgs e1 = new ToolBarEventArgs();
        e1.EventType = ToolBarEvent.SET_Z_SCALE;
        e1.ZScale = y;
        GroundModelModule.Current.HandleToolbarEvents(this, e1);
      }
    }

    private void ButtonSpinner_Spin(object sender, SpinEventArgs e)
    {
      TextBox content = (TextBox)((ButtonSpinner)sender).Content;
      double num = 0.0;
      if (!string.IsNullOrEmpty(content.Text) && !double.TryParse(content.Text, out num))
        return;
      if (e.Direction == SpinDirection.Increase)
        num += this.step;
      else
        num -= this.step;
      // Clamps to the minimum: with text "0.5", a decrease gives 0.0, which becomes 0.5.
      if (num < this.minimum)
        num = this.minimum;
      // An event is sent only when the value shown changes, so a decrease while already at the
      // minimum sends nothing.
      if (num.ToString() != content.Text)
      {
        content.Text = num.ToString();
        ToolBarEventArgs e1 = new ToolBarEventArgs();
        e1.EventType = ToolBarEvent.SET_Z_SCALE;
        e1.ZScale = num;
        GroundModelModule.Current.HandleToolbarEvents(this, e1);
      }
    }
  }
}
