/*
 * Holds the request and response details that ExceptionFactory gathers before building an
 * ApiException. Content and ErrorResponseBody stay settable because they are filled after
 * construction, and they stay unset when reading or parsing the body fails.
 */
using System.Net;
using System.Net.Http.Headers;

namespace Dorsavia.Core.Exceptions;
class ApiExceptionContext
{
    internal HttpRequestMessage? Message { get; init; } = default!;
    internal HttpMethod HttpMethod { get; init; } = default!;
    internal string Content { get; set; } = default!;
    internal HttpStatusCode StatusCode { get; init; } = default!;
    internal string ReasonPhrase { get; init; } = default!;
    internal HttpResponseHeaders Headers { get; init; } = default!;
    internal ErrorResponseBody? ErrorResponseBody { get; set; } = default!;
}
