/*
 * Turns an unsuccessful HttpResponseMessage into an ApiException without throwing it. The public
 * CreateAsync screens out null and success responses. For the rest, the private chain builds a
 * status message, reads the body into an ApiExceptionContext, tries to parse an ErrorResponseBody
 * from it, and picks a subclass by status code. Null or successful responses yield a completed
 * task whose result is null, so callers can await it and throw only a non-null result.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Dorsavia.Core.Exceptions;

public static class ExceptionFactory
{
    /// <summary>
    /// A cached completed task that every null or success call shares, so that path allocates no
    /// new Task.
    /// </summary>
    private static readonly Task<Exception?> NullTask = Task.FromResult<Exception?>(null);

    /// <summary>
    /// Status codes with no entry here, such as 500, fall through to a plain ApiException in
    /// CreateAsync.
    /// </summary>
    private static Dictionary<HttpStatusCode, Func<string, ApiExceptionContext, Exception, ApiException>> _factoryMethods = new()
    {
        [HttpStatusCode.NotFound] = (string msg, ApiExceptionContext context, Exception ex) => new NotFoundException(msg, context, ex),
        [HttpStatusCode.BadRequest] = (string msg, ApiExceptionContext context, Exception ex) => new BadRequestException(msg, context, ex),
        [HttpStatusCode.Conflict] = (string msg, ApiExceptionContext context, Exception ex) => new ConflictException(msg, context, ex),
        [HttpStatusCode.TooManyRequests] = (string msg, ApiExceptionContext context, Exception ex) => new TooManyRequestsException(msg, context, ex),
        [HttpStatusCode.Forbidden] = (string msg, ApiExceptionContext context, Exception ex) => new ForbiddenException(msg, context, ex),
        [HttpStatusCode.Unauthorized] = (string msg, ApiExceptionContext context, Exception ex) => new UnauthorizedException(msg, context, ex),
    };

    public static Task<Exception?> CreateAsync(HttpResponseMessage responseMessage)
    {
        if (responseMessage == null || responseMessage.IsSuccessStatusCode)
        {
            return NullTask;
        }

        return CreateExceptionAsync(responseMessage);
    }

    private static async Task<ApiException> CreateAsync(
        string exceptionMessage,
        HttpRequestMessage message,
        HttpMethod httpMethod,
        HttpResponseMessage response,
        Exception innerException)
    {
        var context = await ApiExceptionContextAsync(message, httpMethod, response)
            .ConfigureAwait(false);

        if (_factoryMethods.TryGetValue(response.StatusCode, out var createException))
        {
            return createException(exceptionMessage, context, innerException);
        }

        return new ApiException(exceptionMessage, context, innerException);
    }

    private static async Task<Exception?> CreateExceptionAsync(HttpResponseMessage response)
    {
        var message = response.RequestMessage;

        // The method comes from the response's RequestMessage and the inner exception is null.
        // When RequestMessage is null, both HttpMethod and Uri end up null on the exception.
        return await CreateAsync(
                CreateMessage(response.StatusCode, response.ReasonPhrase),
                message!,
                message?.Method!,
                response,
                null!)
            .ConfigureAwait(false);
    }

    private static string CreateMessage(HttpStatusCode statusCode, string reasonPhrase)
    {
        // For a 404 with reason "Not Found", this yields "Response status code does not indicate
        // success: 404 (Not Found).".
        return $"Response status code does not indicate success: {(int)statusCode} ({reasonPhrase}).";
    }

    /// <summary>
    /// Camel-case naming lets JSON keys such as "error" and "description" bind to the Pascal-case
    /// properties read from ErrorResponseBody.
    /// </summary>
    private static JsonSerializerOptions _jsonSerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private static async Task<ApiExceptionContext> ApiExceptionContextAsync(
        HttpRequestMessage message,
        HttpMethod httpMethod,
        HttpResponseMessage response)
    {
        var context = new ApiExceptionContext()
        {
            Message = message!,
            HttpMethod = httpMethod,
            StatusCode = response.StatusCode,
            ReasonPhrase = response.ReasonPhrase!,
            Headers = response.Headers,
        };

        // Content is assigned before parsing, so when deserialization throws, the raw body text is
        // kept and ErrorResponseBody stays null. For example, an empty body makes Deserialize
        // throw a JsonException, which is caught below. Exception types outside the filter are not
        // caught and propagate to the caller.
        try
        {
            var content = context.Content = await response.Content.ReadAsStringAsync()
                .ConfigureAwait(false);
            var badResponse = context.ErrorResponseBody = JsonSerializer.Deserialize<ErrorResponseBody>(
                content,
                _jsonSerializerOptions);
        }
        catch (Exception ex) when (
            ex is NullReferenceException
            || ex is ArgumentNullException
            || ex is JsonException
            || ex is NotSupportedException
        )
        {
            // Unable to get content; don't fail on serialization errors
        }

        return context;
    }
}
