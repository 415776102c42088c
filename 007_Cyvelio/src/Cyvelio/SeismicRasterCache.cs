/*
 * Keeps a process-wide static map from a source-plus-URL key to an open `RasterReader`, created on
 * first use by either method. Entries are never removed, and `Add` throws on a duplicate key as
 * `Dictionary.Add` does.
 */
namespace Cyvelio
{
	using Cyvelio.OpenVds;
	using System.Collections.Generic;
	internal class SeismicRasterCache
	{
		static internal void Add(string key, RasterReader reader)
		{
			if (cacheData == null)
			{
				cacheData = new Dictionary<string, RasterReader>();
			}
			cacheData.Add(key, reader);
		}

		static internal bool TryGetValue(string key, out RasterReader reader)
		{
			if (cacheData == null)
			{
				cacheData = new Dictionary<string, RasterReader>();
			}
			return cacheData.TryGetValue(key, out reader);
		}

		static Dictionary<string, RasterReader>? cacheData;
	}
}
