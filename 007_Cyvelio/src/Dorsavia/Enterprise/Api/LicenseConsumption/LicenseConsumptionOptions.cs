/*
 * Holds per-request consumption settings: whether to consume, the mode, a license selector, and an
 * optional count and duration that only accept positive values.
 */
namespace Dorsavia.Enterprise.Api.LicenseConsumption;

public class LicenseConsumptionOptions
{
  public bool   Consume             { get; set; } = true;
  private long? _consumeCount       = null;
  private TimeSpan? _consumeDuration;
  public LicenseConsumptionMode ConsumptionMode { get; set; }

  public TimeSpan? ConsumeDuration
  {
    get => _consumeDuration;
    set
    {
      // Null skips the check and clears the limit. A value is passed to ThrowIfNegativeOrZero
      // before it is stored, so a rejected span such as 0 ms leaves the previous value in place.
      if (value.HasValue)
      {
        Core.Validation.ThrowHelper.ThrowIfNegativeOrZero(value.Value.TotalMilliseconds);
      }
      _consumeDuration = value;
    }
  }  

  public long? ConsumeCount
  {
    get => _consumeCount;
    set
    {
      // Same rule as the duration: null clears the count, while 0 or -5 never reaches the field.
      if (value.HasValue)
      {
        Core.Validation.ThrowHelper.ThrowIfNegativeOrZero(value.Value);
      }
      _consumeCount = value;
    }
  }

  public LicenseSelector LicenseSelector { get; set; }
}
