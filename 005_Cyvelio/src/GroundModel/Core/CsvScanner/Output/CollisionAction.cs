/*
 * Lists four ways to act on a name collision: overwrite, append, rename or skip.
 */
namespace Cyvelio.GroundModel.Core.CsvScanner.Output;

public enum CollisionAction
{
    Overwrite,
    Append,
    Rename,
    Skip,
}
