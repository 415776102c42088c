/*
 * Holds an error code, description and link. JsonInclude lets System.Text.Json fill the internal
 * setters during deserialization.
 */
using System.Text.Json.Serialization;

namespace Dorsavia.Enterprise.Api.Exceptions;

public class ErrorResponse
{
  [JsonInclude]
  public string Error { get; internal set; }

  [JsonInclude]
  public string ErrorDescription { get; internal set; }

  [JsonInclude]
  public Uri ErrorUri { get; internal set; }
}
