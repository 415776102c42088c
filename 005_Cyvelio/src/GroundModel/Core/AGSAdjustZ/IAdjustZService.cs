/*
 * Declares the async entry point that runs a Z adjustment, reports progress as text and honours
 * cancellation.
 */
namespace Cyvelio.GroundModel.Core.AGSAdjustZ;

public interface IAdjustZService
{
    Task<AdjustZResult> RunAsync(AdjustZRequest request, IProgress<string> progress, CancellationToken ct);
}
