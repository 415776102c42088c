// Stand-in for the native C++/CLI SEG-Y wrapper's SegyInterop.Trace and SegyInterop.RunningResult.
namespace SegyInterop;

/// <summary>One trace: its 240-byte header, its samples and its live flag (1 live, 0 dead).</summary>
public class Trace
{
    public byte[] header { get; set; } = Array.Empty<byte>();
    public float[] samples { get; set; } = Array.Empty<float>();
    public byte flag { get; set; }
}

/// <summary>Outcome of a scan or conversion: the JSON or message on success, the error otherwise.</summary>
public class RunningResult
{
    public bool isSuccess { get; set; }
    public string errorOrResult { get; set; } = "";
}
