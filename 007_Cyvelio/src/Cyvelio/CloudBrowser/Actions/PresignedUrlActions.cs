/*
 * Adds a context-menu item that turns the selected cloud URLs into presigned download links and
 * copies them to the clipboard. GetPresignedUrlExecute builds a data provider from the ActionArgs
 * connection and rejects an empty selection. It then passes the URLs to GeneratePresignedUrls,
 * which asks the provider for one link per URL. The results are joined by newlines, and a message
 * box reports success, a warning when nothing was produced, or an exception's message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autofac;
using System.Windows.Controls;

namespace Cyvelio.CloudBrowser.Actions
{
    internal class PresignedUrlActions
    {
        private static PresignedUrlActions? _instance;
        public PresignedUrlActions()
        {
            
            _getPresignedUrlAct = new MenuItem
            {
                Header = "Get Presigned Download URL",
                Command = new DelegateCommand(GetPresignedUrlExecute)
            };
        }

        readonly MenuItem _getPresignedUrlAct;
        public static PresignedUrlActions Instance => _instance ??= new PresignedUrlActions();
        public List<MenuItem> Items => [_getPresignedUrlAct];

        private void GetPresignedUrlExecute(object? obj)
        {
            if (obj is null)
                return;
            if (obj is not ActionArgs arg)
                return;

            try
            {
                // Get the data provider for the connection
                var dataProvider = DataProviderFactory.BuildDataProvider(arg.ConnectionConfig);
                // A null provider means no link can be produced, so the user is told and nothing
                // reaches the clipboard.
                if (dataProvider is null)
                {
                    MessageBox.Show("Unable to create data provider for the selected connection.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Get selected URLs from the context menu
                var selectedUrls = new List<string>();
                
                // Try to get selected items from the ActionArgs
                if (arg.Urls != null && arg.Urls.Any())
                {
                    // The selection is used as given; null or empty Urls stop the action with an
                    // informational message instead of producing an empty clipboard.
                    selectedUrls = arg.Urls;
                }
                else
                {
                    MessageBox.Show("No files selected for presigned URL generation.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Generate presigned URLs for all selected items
                var presignedUrls = new List<string>();
               
                

                // The result may be shorter than the selection because failed or empty per-URL
                // results are dropped.
                presignedUrls = GeneratePresignedUrls(dataProvider, selectedUrls);

                if (presignedUrls.Count > 0)
                {
                    // Copy all presigned URLs to clipboard, separated by newlines
                    Clipboard.SetDataObject(string.Join(Environment.NewLine, presignedUrls));
                    // Example: three generated links give "3 presigned URLs copied to clipboard.",
                    // while one gives the singular message.
                    MessageBox.Show(presignedUrls.Count == 1 ? "Presigned URL copied to clipboard." : $"{presignedUrls.Count} presigned URLs copied to clipboard.", 
                                  "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("No presigned URLs could be generated.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                // Catches failures from building the provider or from setting the clipboard;
                // per-URL generation errors are already absorbed inside GeneratePresignedUrls.
                MessageBox.Show($"Error generating presigned URLs: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns only the non-empty links, in selection order; a null provider yields an empty
        /// list.
        /// </summary>
        private List<string> GeneratePresignedUrls(ICloudDataSource dataProvider, List<string> urls)
        {
            var presignedUrls = new List<string>();

            if (dataProvider is null)
                return presignedUrls;

            foreach (var url in urls)
            {
                // Each URL is tried on its own, so one failure does not discard links already
                // produced.
                try
                {
                    // Generate presigned URL
                    var presignedUrl = dataProvider.GeneratePresignedUrl(url, 1);
                    if (!string.IsNullOrEmpty(presignedUrl))
                    {
                        presignedUrls.Add(presignedUrl);
                    }
                }
                catch (Exception)
                {
                    // Skip individual failures and continue with other URLs
                    continue;
                }
            }

            return presignedUrls;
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
