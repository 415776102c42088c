/*
 * View model for a custom control holding a text value. The constructor publishes itself in the
 * static current, so other code can call SetValue on it.
 */
using ArcGIS.Desktop.Framework.Contracts;

namespace Cyvelio
{
  internal class BufferSpinBoxViewModel : CustomControl
  {
    public BufferSpinBoxViewModel()
    {
      // The most recently constructed instance replaces any earlier one.
      current = this;
      // This overrides the field's initial "5", so the control starts empty.
      Text = "";

    }

    public void SetValue(string value)
    {
      this.Text = value;
    }
    public static BufferSpinBoxViewModel current;

    private string _text = "5";
    public string Text
    {
      get
      {
        return this._text;
      }

      set
      {
        SetProperty(ref _text, value, () => Text);
      }
    }
  }
}
