// Stand-in for the Dorsavia licensing SDK's status-specific API exceptions and the error body they
// parse (Dorsavia.Core.Exceptions), which 007's ExceptionFactory creates for non-success replies.
using System.Text.Json.Serialization;

namespace Dorsavia.Core.Exceptions;

/// <summary>
/// The JSON error body a failed reply may carry.
/// </summary>
internal class ErrorResponseBody
{
    [JsonPropertyName("code")]
    public int? Code { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }
}

/// <summary>
/// 400.
/// </summary>
public class BadRequestException : ApiException
{
    internal BadRequestException(string message, ApiExceptionContext context, Exception innerException)
        : base(message, context, innerException) { }
}

/// <summary>
/// 401: the request carried no valid sign-in.
/// </summary>
public class UnauthorizedException : ApiException
{
    internal UnauthorizedException(string message, ApiExceptionContext context, Exception innerException)
        : base(message, context, innerException) { }
}

/// <summary>
/// 403: the signed-in user may not have what was asked for.
/// </summary>
public class ForbiddenException : ApiException
{
    internal ForbiddenException(string message, ApiExceptionContext context, Exception innerException)
        : base(message, context, innerException) { }
}

/// <summary>
/// 404.
/// </summary>
public class NotFoundException : ApiException
{
    internal NotFoundException(string message, ApiExceptionContext context, Exception innerException)
        : base(message, context, innerException) { }
}

/// <summary>
/// 409.
/// </summary>
public class ConflictException : ApiException
{
    internal ConflictException(string message, ApiExceptionContext context, Exception innerException)
        : base(message, context, innerException) { }
}
