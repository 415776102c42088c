/*
 * A message-only exception; deriving from InvalidOperationException means handlers catching that
 * base type also catch it.
 */
namespace Cyvelio.GroundModel.Core.AGSAdjustZ;

public class UnrecognisedInputException : InvalidOperationException
{
    public UnrecognisedInputException(string message) : base(message)
    {
    }
}
