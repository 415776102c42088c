/*
 * Opens product help in the default browser. The click handler resolves a URL and starts it
 * through the shell; any exception ends in an error box. Resolution looks up this add-in's version
 * and builds a version-specific documentation address from its major.minor part. It keeps that
 * address only if a HEAD request succeeds within three seconds; otherwise, or on any error, it
 * uses the version-less base address.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Diagnostics;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Dialogs;

namespace Cyvelio.Toolbar
{
    internal class Help : ArcGIS.Desktop.Framework.Contracts.Button
    {
        private const string DocsBaseUrl = "https://docs.vendor.example/guide";
        
        // ID of this add-in, as listed by the framework's add-in infos
        private const string AddinGuid = "{3eab252e-84f9-41c0-a755-65a0c7537749}";

        /// <summary>
        /// Exceptions are caught here because an async void handler has no task through which a
        /// caller could observe them.
        /// </summary>
        protected override async void OnClick()
        {
            try
            {
                var helpUrl = await ResolveHelpUrlAsync();
                var psi = new ProcessStartInfo
                {
                    FileName = helpUrl,
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show($"Failed to open help URL: {ex.Message}", "Error");
            }
        }

        private static async Task<string> ResolveHelpUrlAsync()
        {
            try
            {
                var addinInfo = FrameworkApplication.GetAddInInfos()
                    .FirstOrDefault(a => a.ID == AddinGuid);
                    
                // A missing add-in entry or version skips straight to the fallback.
                if (addinInfo?.Version != null)
                {
                    // Extract major.minor from version (e.g., "10.0.0.0" → "10.0")
                    var match = Regex.Match(addinInfo.Version, @"^(\d+\.\d+)");
                    if (match.Success)
                    {
                        var version = match.Groups[1].Value;
                        var primaryUrl = $"{DocsBaseUrl}/{version}/";
                        
                        // The three-second timeout bounds how long a slow or unreachable server
                        // delays opening help; a timeout throws and lands in the fallback.
                        using (var client = new HttpClient { Timeout = System.TimeSpan.FromSeconds(3) })
                        using (var response = await client.SendAsync(new HttpRequestMessage(HttpMethod.Head, primaryUrl)))
                        {
                            if (response.IsSuccessStatusCode)
                            {
                                return primaryUrl;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Any failure we simply fall back to the version-agnostic URL
            }

            return $"{DocsBaseUrl}/";
        }
    }
}
