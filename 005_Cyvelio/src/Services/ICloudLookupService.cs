/*
 * Declares a registry mapping URLs to connection configs, with register, lookup and clear.
 */
using Cyvelio.Models;
using System.Linq;

namespace Cyvelio.Services
{
    public interface ICloudLookupService
    {
        public void Register(string url, ICloudConnectionConfig config);
        public ICloudConnectionConfig Lookup(string url);
        public void Clear();
    }
}
