/*
 * Declares read access to a seismic source. It reports validity, byte order and dimension, trace
 * and sample counts, and textual and binary headers. It returns trace headers and traces over an
 * index range and single samples. It also reads integer or float header fields by byte position
 * and width. It is disposable, so the caller holding an instance must dispose it.
 */
using System;

namespace Cyvelio.SeismicDataAccessor;

public interface ISeismicDataAccessor : IDisposable
{
  bool IsValid { get; }
  bool HasSegyTraceHeaders { get; }

  Segy.Endian GetEndianness();
  Segy.Dimension GetDimension();

  long GetTraceCount();
  int GetNumberOfSamplesPerTrace();

  byte[] GetBinaryHeader();
  byte[] GetRawTextualHeader();
  string GetTextualHeader();

  byte[][] GetTraceHeaders(long start, long end);
  SegyInterop.Trace[] GetTraces(long start, long end);

  int GetHeaderValue(byte[] header, int position, int width);
  int GetTraceHeaderValue(long traceIndex, int position, int width);

  float GetSample(long trace, int sample);

  double ReadFloatFieldFromHeader(byte[] header, int position, int width, bool isIBMFloat);

  byte[] GetTraceHeader(long trace);

  int ReadFieldFromHeader(byte[] header, int position, int width);

  long NumberOfTraces();

  int GetBinaryHeaderValue(int position, int width);
}
