/*
 * Holds the Z scale text shown by the spin box. The constructor stores the instance in a static
 * field and seeds the text from BrowserObserver.ZScale. SetZScale or ZSCALE browser events then
 * replace the text.
 */
using System;

using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;

namespace Cyvelio
{
  internal class SpinBoxViewModel : CustomControl
  {
    /// <summary>
    /// Each new instance overwrites this, so it refers to the last one constructed.
    /// </summary>
    public static SpinBoxViewModel current = null;
    private string _text = "5";

    public SpinBoxViewModel()
    {
      current = this;
      this.Text = BrowserObserver.ZScale.ToString();
    }

    public void SetZScale(string zScale)
    {
      this.Text = zScale;
    }

    public void OnBrowserEvent(object sender, EventArgs e)
    {
      BrowserEventArgs browserEventArgs = e as BrowserEventArgs;
      if (browserEventArgs.EventType == WebEvents.ZSCALE)
      {
        string str = browserEventArgs.payload.ToString();
        this.Text = str;
      }
    }

    public string Text
    {
      get
      {
        return this._text;
      }
      set
      {
        // SetProperty stores the value and raises change notification so bound views refresh.
        this.SetProperty<string>(ref this._text, value, (() => this.Text));
      }
    }
  }
}
