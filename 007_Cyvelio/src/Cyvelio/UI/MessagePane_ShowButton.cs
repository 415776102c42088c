/*
 * ArcGIS Pro add-in button whose click calls MessagePaneViewModel.Show to display the pane.
 */
using ArcGIS.Desktop.Framework.Contracts;

namespace Cyvelio.UI
{
  internal class MessagePane_ShowButton : Button
  {
    protected override void OnClick()
    {
      MessagePaneViewModel.Show();
    }
  }
}
