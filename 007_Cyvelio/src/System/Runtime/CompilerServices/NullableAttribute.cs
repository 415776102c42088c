/*
 * Two sealed attribute types that record nullability as bytes. NullableAttribute keeps an array of
 * flags, and its one-byte constructor wraps that byte in a one-element array.
 * NullableContextAttribute keeps a single flag. Neither attribute can be applied twice to one
 * target, and neither is inherited.
 */
namespace System.Runtime.CompilerServices;

[AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field |
        AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue |
        AttributeTargets.GenericParameter,
        AllowMultiple = false,
        Inherited = false
    )]
internal sealed class NullableAttribute : Attribute
{
    public readonly byte[] NullableFlags;

    public NullableAttribute(byte a)
    {
        NullableFlags=new byte[] { a };
    }

    /// <summary>
    /// Stores the reference to the given array rather than a copy.
    /// </summary>
    public NullableAttribute(byte[] a)
    {
        NullableFlags=a;
    }
}

[AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate,
        AllowMultiple = false,
        Inherited = false
    )]
internal sealed class NullableContextAttribute : Attribute
{
    public readonly byte Flag;

    public NullableContextAttribute(byte a)
    {
        Flag=a;
    }
}
