// Stand-in for the Dorsavia licensing SDK's clock abstraction (Dorsavia.Core.System IClock, Clock).
namespace Dorsavia.Core.System;

public interface IClock
{
    DateTimeOffset UtcNow();

    Task WaitAsync(TimeSpan delay, CancellationToken cancellationToken);
}

public class Clock : IClock
{
    public DateTimeOffset UtcNow() => DateTimeOffset.UtcNow;

    public Task WaitAsync(TimeSpan delay, CancellationToken cancellationToken) => Task.Delay(delay, cancellationToken);
}
