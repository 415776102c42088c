/*
 * Immutable snapshot of batch registration progress: items done, total items, and the current
 * item's name.
 */
namespace Cyvelio.CsvScanner;

public sealed record BatchRegisterProgress(int Done, int Total, string CurrentFc);
