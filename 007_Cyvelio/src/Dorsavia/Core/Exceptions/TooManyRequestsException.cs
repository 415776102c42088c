/*
 * A subtype of ApiException that ExceptionFactory creates for HTTP 429 responses. It adds no
 * members and only forwards each constructor to the base, so callers can catch rate-limit failures
 * by type.
 */
using System.Runtime.Serialization;

namespace Dorsavia.Core.Exceptions;

[Serializable]
public class TooManyRequestsException: ApiException
{
    public TooManyRequestsException()
        : base() { }

    public TooManyRequestsException(string message)
        : base(message) { }

    public TooManyRequestsException(string message, Exception innerException)
        : base(message, innerException) { }

    [Obsolete("Required until support for older APIs can be dropped.", DiagnosticId = "SYSLIB0051")]
    protected TooManyRequestsException(SerializationInfo info, StreamingContext context) : base(info, context) { }

    /// <summary>
    /// ExceptionFactory's status-code table calls this constructor, and the base copies the context
    /// fields.
    /// </summary>
    internal TooManyRequestsException(string exceptionMessage, ApiExceptionContext context, Exception innerException)
        : base(exceptionMessage, context, innerException) { }
}
