using Cyvelio.Services;

namespace Cyvelio.Utils;

public static class EnumExtensions
{
    /// <summary>
    /// Returns the DescriptionAttribute text, or the enum name. Combined flag values have no field,
    /// so they fall back to ToString.
    /// </summary>
    public static string GetDescription(this Enum value)
    {
        var field = value.GetType().GetField(value.ToString());
        if (field != null)
        {
            if (Attribute.GetCustomAttribute(field, typeof(System.ComponentModel.DescriptionAttribute)) is
                System.ComponentModel.DescriptionAttribute attribute) return attribute.Description;
        }

        return value.ToString();
    }

    /// <summary>
    /// Enum fields are matched ignoring case, by their description if they have one and otherwise
    /// by name. A field with a description cannot be matched by its name.
    /// </summary>
    public static T? FromDescription<T>(this string description) where T : struct, Enum
    {
        var fields = typeof(T).GetFields();
        foreach (var field in fields)
            // Check if the field has a DescriptionAttribute
            if (Attribute.GetCustomAttribute(field, typeof(System.ComponentModel.DescriptionAttribute)) is
                System.ComponentModel.DescriptionAttribute attribute)
            {
                if (attribute.Description.Equals(description, StringComparison.OrdinalIgnoreCase))
                    return (T)Enum.Parse(typeof(T), field.Name);
            }
            else
            {
                // Fallback: Match against the field name if no DescriptionAttribute is present
                if (field.Name.Equals(description, StringComparison.OrdinalIgnoreCase))
                    return (T)Enum.Parse(typeof(T), field.Name);
            }

        // Return null if no match is found
        return null;
    }

    /// <summary>
    /// Convert a value to Enum
    /// </summary>
    /// <param name="value"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    public static T? FromValue<T>(object? value)
        where T : struct, Enum
    {
        if (value is null)
            return null;

        try
        {
            // Handle enum names (strings)
            if (value is string s)
            {
                // Numeric strings are tried first, so "2" maps by value rather than by name.
                if (long.TryParse(s, out var parsedNumber))
                    return CastNumeric<T>(parsedNumber);

                if (Enum.TryParse<T>(s, ignoreCase: true, out var enumFromName))
                    return enumFromName;

                return null;
            }

            // Handle numeric types
            var underlyingType = Enum.GetUnderlyingType(typeof(T));
            // Any conversion failure, such as an overflow or an unconvertible type, is caught
            // below and returns null.
            var changed = Convert.ChangeType(value, underlyingType);

            return changed is null ? null : CastNumeric<T>(Convert.ToInt64(changed));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Convert from an int (raw data value) to an enum value. 
    /// </summary>
    /// <param name="numeric"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    private static T? CastNumeric<T>(long numeric)
    where T : struct, Enum
    {
        var type = typeof(T);

        // Flags: numeric represents a bitmask
        if (!type.IsDefined(typeof(FlagsAttribute), inherit: false))
        {
            // Non-flags enums must only contain defined constants
            if (!Enum.IsDefined(type, Enum.ToObject(type, numeric)))
                return null;
        }

        return (T)Enum.ToObject(type, numeric);
    }


}
