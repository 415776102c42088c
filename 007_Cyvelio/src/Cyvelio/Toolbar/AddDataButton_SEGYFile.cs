/*
 * Adds a toolbar button that asks for a .sgy file and hands the chosen path to the standard 2D
 * SEG-Y import. A cancelled or closed dialog starts no import.
 */
using ArcGIS.Desktop.Catalog;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Controls;
using ArcGIS.Desktop.Framework.Dialogs;
using Microsoft.Win32;

namespace Cyvelio.Toolbar
{
    class AddDataButton_SEGYFile : Button
    {
        protected override void OnClick()
        {
            // configure the file dialog box
            var fileOpenDialog = new OpenFileDialog()
           {
               DefaultExt = ".sgy",
               Filter = "SEG-Y files (*.sgy)|*.sgy|All files (*.*)|*.*"
           };

            // show the dialog
            bool? result = fileOpenDialog .ShowDialog();

            // process open file dialog box results
            if (result == true)
           {
               // The import runs as async void, so OnClick returns before it completes.
               ImportSEGY.ImportSEGYFileStandard2D(fileOpenDialog.FileName);
           }
        }
    }
}
