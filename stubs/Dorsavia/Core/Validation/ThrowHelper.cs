// Stand-in for the Dorsavia licensing SDK's argument guards (Dorsavia.Core.Validation.ThrowHelper),
// which the SDK files in 007_Cyvelio/src/Dorsavia call both as static methods and as extensions.
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Dorsavia.Core.Validation;

public static class ThrowHelper
{
    /// <summary>
    /// Returns the value, so a check and an assignment can be one statement.
    /// </summary>
    public static T ThrowIfNull<T>([NotNull] this T? value, [CallerArgumentExpression(nameof(value))] string? paramName = null)
    {
        if (value is null)
        {
            throw new ArgumentNullException(paramName);
        }
        return value;
    }

    public static string ThrowIfNullOrWhitespace([NotNull] this string? value, [CallerArgumentExpression(nameof(value))] string? paramName = null)
    {
        if (value is null)
        {
            throw new ArgumentNullException(paramName);
        }
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Value cannot be empty or whitespace.", paramName);
        }
        return value;
    }

    public static IEnumerable<T> ThrowIfEmpty<T>([NotNull] this IEnumerable<T>? values, [CallerArgumentExpression(nameof(values))] string? paramName = null)
    {
        if (values is null)
        {
            throw new ArgumentNullException(paramName);
        }
        if (!values.Any())
        {
            throw new ArgumentOutOfRangeException(paramName, "Sequence cannot be empty.");
        }
        return values;
    }

    public static T ThrowIfNegativeOrZero<T>(T value, [CallerArgumentExpression(nameof(value))] string? paramName = null)
        where T : INumber<T>
    {
        if (value <= T.Zero)
        {
            throw new ArgumentOutOfRangeException(paramName, value, "Value must be positive.");
        }
        return value;
    }
}
