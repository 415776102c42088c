/*
 * Holds a spatial reference as its single integer well-known ID.
 */
using System.Windows.Threading;
using ArcGIS.Core.CIM;
using Newtonsoft.Json;
using System.Net.Http;

namespace Cyvelio
{
    public struct SREF
    {
		public int wkid;
    }
}
