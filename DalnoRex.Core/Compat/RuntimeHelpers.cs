namespace System.Runtime.CompilerServices;

/// <summary>Fatias de arrays (<c>bytes[..12]</c>, <c>bytes[^16..]</c>) no net48, que não tem GetSubArray.</summary>
internal static class RuntimeHelpers
{
    public static T[] GetSubArray<T>(T[] array, Range range)
    {
        var (offset, length) = range.GetOffsetAndLength(array.Length);
        var result = new T[length];
        Array.Copy(array, offset, result, 0, length);
        return result;
    }
}
