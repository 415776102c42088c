/*
 * Maps URLs to the cloud connection config used for them, with registration, lookup and a full
 * reset.
 */
using Cyvelio.Models;
using System.Linq;

namespace Cyvelio.Services
{
    public interface ICloudLookupService
    {
        void Register(string url, ICloudConnectionConfig config);
        ICloudConnectionConfig Lookup(string url);
        void Clear();
    }
}
