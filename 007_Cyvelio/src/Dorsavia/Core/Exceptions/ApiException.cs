/*
 * Carries the details of a failed HTTP call as an exception. The public constructors only set the
 * message, while the internal one copies status, reason, method, body text and any parsed error
 * fields from an ApiExceptionContext built by ExceptionFactory. Content and the error fields have
 * internal setters, so library code can fill them after construction.
 */
using System.Net;
using System.Runtime.Serialization;

namespace Dorsavia.Core.Exceptions;

[Serializable]
public class ApiException: Exception
{
    public HttpStatusCode StatusCode { get; } = default!;
    public string ReasonPhrase { get; } = default!;
    public string HttpMethod { get; } = default!; 
    public Uri Uri { get; } = default!;
    public string Content { get; internal set; } = default!;
    public bool HasContent => !string.IsNullOrWhiteSpace(Content);

    public int? Code { get; internal set; } = default;
    public string Error { get; internal set; } = default!;
    public string Description { get; internal set; } = default!;

    public ApiException()
        : base() { }

    public ApiException(string message)
        : base(message) { }

    public ApiException(string message, Exception innerException)
        : base(message, innerException) { }

    [Obsolete("Required until support for older APIs can be dropped.", DiagnosticId = "SYSLIB0051")]
    protected ApiException(SerializationInfo info, StreamingContext context) : base(info, context) { }

    internal ApiException(string exceptionMessage, ApiExceptionContext context, Exception innerException)
        : base(exceptionMessage, innerException)
    {
        HttpMethod = context.HttpMethod?.Method!;
        Content = context.Content;
        StatusCode = context.StatusCode;
        ReasonPhrase = context.ReasonPhrase;
        Error = context.ErrorResponseBody?.Error!;
        Code = context.ErrorResponseBody?.Code;
        // When no error body was parsed, the null description joins as empty, so Description
        // becomes a space followed by the message, e.g. " Response status code does not indicate
        // success: 500 (Internal Server Error).".
        Description = context.ErrorResponseBody?.Description + " " + exceptionMessage;
        Uri = context.Message?.RequestUri!;
    }
}
