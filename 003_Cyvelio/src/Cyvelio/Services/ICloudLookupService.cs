/*
 * Maps URL strings to connection configs, with lookup and full reset.
 */
using Cyvelio.Models;

namespace Cyvelio.Services
{
	public interface ICloudLookupService
	{
		void Register(string url, ICloudConnectionConfig config);

		ICloudConnectionConfig Lookup(string url);

		void Clear();
	}
}
