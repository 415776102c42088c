/*
 * Supplies one lazily created context-menu item that copies the selected cloud URLs to the
 * clipboard. RegisterActions appends the singleton's item to a given menu, and the command handler
 * joins ActionArgs.Urls with semicolons.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Cyvelio.CloudBrowser.Actions
{
    internal class GenericActions
    {
        private static GenericActions? _instance;
        public GenericActions()
        {
            
            _copyUrlAct = new MenuItem
            {
                Header = "Copy URL",
                Command = new DelegateCommand(CopyUrlExecute)
            };

        }

        readonly MenuItem _copyUrlAct;
        public static GenericActions Instance => _instance ??= new GenericActions();
        public List<MenuItem> Items => [_copyUrlAct];

        // Methods
      

        private void CopyUrlExecute(object? obj)
        {
            if (obj is null)
                return;
            if (obj is not ActionArgs arg)
                return;
            // Parameters that are not ActionArgs are ignored; two URLs a and b become the
            // clipboard text "a;b".
            Clipboard.SetDataObject(string.Join(";", arg.Urls));
        }

        public static void RegisterActions(ContextMenu menu)
        {
            if (menu is null)
                return;
            foreach (var item in Instance.Items)
            {
                menu.Items.Add(item);
            }
        }
    }
}
