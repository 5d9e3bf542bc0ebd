namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Lets records and init-only setters compile for .NET Framework, which lacks this marker.
    /// </summary>
    internal static class IsExternalInit
    {
    }

    /// <summary>
    /// Copies a Range slice of an array and keeps the source array's runtime element type in the
    /// copy.
    /// </summary>
    internal static class RuntimeHelpers
    {
        internal static T[] GetSubArray<T>(T[] array, Range range)
        {
            if (array == null)
            {
                throw new ArgumentNullException(nameof(array));
            }

            // From-end indices are resolved against the array length. For example, 1..^1 on a
            // 5-element array gives offset 1 and length 3.
            var (offset, length) = range.GetOffsetAndLength(array.Length);

            // A plain T[] copy is right only for value types or an exact T[]. A covariant array,
            // such as a string[] seen as object[], takes the other path so the copy keeps the real
            // element type.
            if (default(T) != null || typeof(T[]) == array.GetType())
            {
                if (length == 0)
                {
                    return Array.Empty<T>();
                }

                var copy = new T[length];
                Array.Copy(array, offset, copy, 0, length);
                return copy;
            }

            var typedCopy = (T[])Array.CreateInstance(array.GetType().GetElementType(), length);
            Array.Copy(array, offset, typedCopy, 0, length);
            return typedCopy;
        }
    }
}

namespace System.Diagnostics.CodeAnalysis
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, Inherited = false)]
    internal sealed class AllowNullAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, Inherited = false)]
    internal sealed class DisallowNullAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.ReturnValue, Inherited = false)]
    internal sealed class MaybeNullAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.ReturnValue, Inherited = false)]
    internal sealed class NotNullAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class DoesNotReturnAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    internal sealed class NotNullWhenAttribute : Attribute
    {
        public NotNullWhenAttribute(bool returnValue) => ReturnValue = returnValue;

        public bool ReturnValue { get; }
    }
}

namespace System
{
    /// <summary>
    /// A position counted from the start, or from the end when IsFromEnd is set (^1 is the last
    /// element).
    /// </summary>
    internal readonly struct Index
    {
        private readonly int _value;

        public Index(int value, bool fromEnd = false)
        {
            if (value < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }

            // The complement marks a from-end index while keeping the stored value non-negative.
            _value = fromEnd ? ~value : value;
        }

        public int Value => _value < 0 ? ~_value : _value;

        public bool IsFromEnd => _value < 0;

        public static Index FromStart(int value) => new Index(value);

        public int GetOffset(int length) => IsFromEnd ? length - Value : Value;

        public static implicit operator Index(int value) => FromStart(value);
    }

    /// <summary>
    /// A start and end Index; the end is exclusive, so 1..3 covers two elements.
    /// </summary>
    internal readonly struct Range
    {
        public Range(Index start, Index end)
        {
            Start = start;
            End = end;
        }

        public Index Start { get; }

        public Index End { get; }

        public (int Offset, int Length) GetOffsetAndLength(int length)
        {
            int start = Start.GetOffset(length);
            int end = End.GetOffset(length);
            if ((uint)end > (uint)length || (uint)start > (uint)end)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }

            return (start, end - start);
        }
    }
}

namespace System.Collections.Generic
{
    internal static class KeyValuePairExtensions
    {
        /// <summary>
        /// Lets foreach take a dictionary entry apart as (key, value).
        /// </summary>
        public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
        {
            key = pair.Key;
            value = pair.Value;
        }
    }
}
