// Stands in for System.Runtime.CompilerServices.RuntimeHelpers.GetSubArray, which .NET Framework
// 4.8 lacks: the compiler calls it for array ranges such as bytes[..5].
namespace System.Runtime.CompilerServices;

internal static class RuntimeHelpers {
    public static T[] GetSubArray<T>(T[] array, Range range) {
        var (offset, length) = range.GetOffsetAndLength(array.Length);
        var result = new T[length];
        Array.Copy(array, offset, result, 0, length);
        return result;
    }
}
