namespace Cyvelio
{
	using ArcGIS.Core.Data;
	using ArcGIS.Core.Data.Raster;
	using ArcGIS.Core.Geometry;
	using ArcGIS.Core.Internal.Geometry;
	using ArcGIS.Desktop.Framework.Controls;
	using ArcGIS.Desktop.Framework.Threading.Tasks;
	using ArcGIS.Desktop.Mapping;
	using OpenVds;
	using System;
	using System.Net;
	using System.Threading.Tasks;
	// SeismicLineData itself is built from 005 (005_Cyvelio/src/SeismicLineData.cs, the fuller copy: duplicates.md #111).
	public class HistogramElement
	{
		private int bin;
		private float lower;
		private float upper;
		private int count;
	}
}
