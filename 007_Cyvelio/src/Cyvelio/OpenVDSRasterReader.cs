/*
 * Serves raster windows from an OpenVDS volume. `read` picks a level of detail from how many
 * traces fall on each output pixel and requests a width × height block at that level. It
 * transposes the block, resamples it by truncated index when the fetched range differs from the
 * requested one, and returns the floats as base64 in a `RawRasterData`. Any exception inside
 * `read` becomes a `RawRasterData` with `dataFound` false. The reader opened in the constructor is
 * kept for the object's life and closed by `Dispose`.
 */
namespace Cyvelio
{
	using Cyvelio.OpenVds;
	using System;
	using System.Linq;
	public class OpenVDSRasterReader : RasterReader, IDisposable
	{
		/// <summary>
		/// Reports true when an `OpenVDSReader` can be constructed for the URL and false when
		/// construction throws; the probe reader is disposed straight away by the `using` block.
		/// </summary>
		static public bool IsVdsUrl(string url)
		{
			try
			{
				using (var volume = new OpenVDSReader(url, ""))
				{
					return (volume != null);
				}
			}
			catch
			{
				return false;
			}
		}

		public OpenVDSRasterReader(string url)
		{
			_reader = new OpenVDSReader(url, "");
		}

		public void Dispose()
		{
			_reader.Close();
		}

		/// <summary>
		/// The window is given as inclusive trace and sample ranges; the result always has width ×
		/// height pixels, one float band.
		/// </summary>
		public RawRasterData read(int width, int height, int traceMin, int traceMax, int sampleMin, int sampleMax)
		{
			// The level of detail is log2 of traces per output pixel, rounded and clamped at 0,
			// and the stride is 2 to that power. For example, traces 1–400 into width 100 give 4
			// per pixel, level 2, stride 4. The fetched end is then tMaxR = 1 + 100·4 − 1 = 400,
			// which equals traceMax, so no resampling is done.
			try
			{
				// Tex size.
				long[] texSize = new long[3] { width, height, 0 };

				// Calc detail level.
				int newLoD = Math.Max(0, (int)Math.Round(Math.Log((double)(traceMax + 1 - traceMin) / (double)(width)) / Math.Log(2.0)));

				// Stride.
				int stride = (int)Math.Pow(2, newLoD);

				// Request origin.
				long[] origin = new long[3] {
					(traceMin - 1) / stride,
					sampleMin / stride,
					0
				};

				// Read from server.
				float[] data = _reader.Read(origin, texSize, newLoD);

				// Get the end of the buffer that we read.
				long tMaxR = traceMin + texSize[0] * stride - 1;
				// Same end-of-fetch calculation along the sample axis, using height and the shared
				// stride.
				long sMaxR = sampleMin + texSize[1] * stride - 1;

				// Transpose data because of differing bitmap representation.
				float[] dataTransposed = new float[data.Length];
				// Moves the element at position i along width and j along height from j + i·height
				// to i + j·width, so the buffer changes from height-fastest to width-fastest
				// order.
				for (int sample = 0; sample < texSize[0]; sample++)
				{
					for (int trace = 0; trace < texSize[1]; trace++)
					{
						long src = trace + sample * texSize[1];
						float value = data[src];
						long dst = sample + trace * (texSize[0]);
						dataTransposed[dst] = value;
					}
				}

				// Resize texture.
				float[] dataResized;
				// Resampling is skipped only when both fetched ends match the requested ends
				// exactly.
				if (traceMax == tMaxR && sampleMax == sMaxR)
				{
					dataResized = dataTransposed;
				}
				else
				{
					dataResized = new float[texSize[0] * texSize[1]];

					// The trace and sample ranges.
					double tRange = ((traceMax + 1) - traceMin) / (double)(width);
					// tRange/sRange are requested units per output pixel and tRange2/sRange2 are
					// fetched units per pixel. Example: traces 1–350 into width 100 give 3.5 per
					// pixel, which rounds to level 2, stride 4 and a fetched end of 400. Then
					// tRange = 3.5 and tRange2 = 4, so output column 10 sits 35 traces in, xRel =
					// 8.75, and it reads source column 8.
					double sRange = ((sampleMax + 1) - sampleMin) / (double)(height);
					double tRange2 = ((tMaxR + 1) - traceMin) / (double)(width);
					double sRange2 = ((sMaxR + 1) - sampleMin) / (double)(height);

					// Copy data from bigger texture to smaller.
					for (long trace = 0; trace < texSize[0]; trace++)
					{
						for (long sample = 0; sample < texSize[1]; sample++)
						{
							double t = traceMin + trace * tRange;
							double s = sampleMin + sample * sRange;

							double xRel = (t - traceMin) / tRange2;
							double yRel = (s - sampleMin) / sRange2;

							// Casting truncates toward zero, so each output pixel takes the
							// fetched pixel at or before its position rather than interpolating.
							long srcX = (long)xRel;
							long srcY = (long)yRel;

							long index = srcY * texSize[0] + srcX;
							float value = dataTransposed[index];
							long index2dst = sample * texSize[0] + trace;
							dataResized[index2dst] = value;
						}
					}
				}

				// Convert to bytes.
				byte[] dataByte = new byte[dataResized.Length * 4];
				// Copies every float's 4 bytes in the platform's native byte order before base64
				// encoding.
				Buffer.BlockCopy(dataResized, 0, dataByte, 0, dataByte.Length);

				// Convert to base 64.
				String dataB64 = Convert.ToBase64String(dataByte);

				// Fill structure.
				RawRasterData raster = new RawRasterData
				{
					data = dataB64,
					dataFound = true,
					pixeltype = RawRasterDataPixelType.Float,
					noDataValue = 999999,
					numberOfBands = 1,
					width = width,
					height = height
				};

				// Return data.
				return raster;
			}
			catch (System.Exception e)
			{
				// The exception message is carried back to the caller in `what` instead of
				// propagating.
				return new RawRasterData
				{
					dataFound = false,
					what = "Volume Reader read failed: " + e.Message
				};
			}
		}
		/// <summary>
		/// Opened once in the constructor and reused by every `read`; `Dispose` closes it.
		/// </summary>
		OpenVDSReader _reader;
	}
}
