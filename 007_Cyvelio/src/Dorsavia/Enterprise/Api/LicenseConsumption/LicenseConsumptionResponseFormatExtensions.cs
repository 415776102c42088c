/*
 * Maps each response format to its suffix for API strings, for example Json to ".json". A format
 * missing from the map makes ToApiString throw KeyNotFoundException from the dictionary indexer.
 */
namespace Dorsavia.Enterprise.Api.LicenseConsumption;

internal static class LicenseConsumptionResponseFormatExtensions
{
  private static readonly Dictionary<LicenseConsumptionResponseFormat, string> _map = new()
  {
    { LicenseConsumptionResponseFormat.Json,        ".json" },
    { LicenseConsumptionResponseFormat.JsonWebToken,".jwt"  },
    { LicenseConsumptionResponseFormat.Text,        ".txt"  }
  };

  internal static string ToApiString(this LicenseConsumptionResponseFormat format)
  {
    return _map[format];
  }
}
