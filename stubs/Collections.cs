// Stand-in for Unity.Collections.
namespace Unity.Collections;

/// <summary>
/// Holds a string of any length, unlike Unity's, which caps UTF-8 content at 61 bytes.
/// </summary>
public record struct FixedString64Bytes(string Value)
{
    public static implicit operator FixedString64Bytes(string value) => new(value);

    public override string ToString() => Value;
}
