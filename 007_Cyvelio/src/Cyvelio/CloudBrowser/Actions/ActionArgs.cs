using Cyvelio.Models;
using Cyvelio.Services;
using System.Collections.Generic;

namespace Cyvelio.CloudBrowser.Actions
{
    /// <summary>
    /// The command parameter of the cloud browser's context-menu actions: the URLs of the selected
    /// items and the connection they were listed with.
    /// </summary>
    public class ActionArgs
    {
        public ActionArgs(List<string> urls, ICloudConnectionConfig connectionConfig)
        {
            Urls = urls;
            ConnectionConfig = connectionConfig;
        }

        public List<string> Urls { get; }

        public ICloudConnectionConfig ConnectionConfig { get; }

        /// <summary>
        /// Records each URL with its connection, so that readers opening the URL later find its
        /// credentials.
        /// </summary>
        public void RegisterToLookup()
        {
            var lookupService = GroundModelCore.Resolve<ICloudLookupService>();
            if (lookupService is null)
                return;
            foreach (var url in Urls)
                lookupService.Register(url, ConnectionConfig);
        }
    }
}
