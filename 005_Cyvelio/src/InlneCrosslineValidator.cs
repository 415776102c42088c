/*
 * Defines three severities and an entry that pairs a severity with a message, for inline and
 * crossline validation.
 */
namespace Cyvelio;

public enum ValidationSeverity
{
    Info,
    Warning,
    Error,
}

public struct InlineCrosslineValidationEntry
{
    public ValidationSeverity Severity;
    public string Message;
}
