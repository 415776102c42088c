/*
 * Registers a toolbar button whose click handler has an empty body.
 */
using ArcGIS.Desktop.Core;

namespace Cyvelio.Toolbar
{
    internal class AddDataButton_button3 : ArcGIS.Desktop.Framework.Contracts.Button
    {
        protected override void OnClick()
        {
            
        }
    }
}
