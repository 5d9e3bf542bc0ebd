/*
 * Adds framework members the target runtime lacks: array range slicing such as items[1..^1], the
 * nullable-analysis attributes and a Deconstruct for key/value pairs. Each type is internal, so it
 * serves only this assembly.
 */
namespace System.Runtime.CompilerServices
{
    internal static class RuntimeHelpers
    {
        internal static T[] GetSubArray<T>(T[] array, Range range)
        {
            if (array == null)
            {
                throw new ArgumentNullException(nameof(array));
            }

            // For an array of length 5, range 1..^1 gives offset 1 and length 3; a range outside
            // the array throws.
            var (offset, length) = range.GetOffsetAndLength(array.Length);

            // Value types and arrays whose runtime type is exactly T[] get a plain T[] copy.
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

            // Otherwise the array is a covariant one, such as a string[] passed as object[], so
            // the copy is made with the array's real element type.
            var typedCopy = (T[])Array.CreateInstance(array.GetType().GetElementType(), length);
            Array.Copy(array, offset, typedCopy, 0, length);
            return typedCopy;
        }
    }
}

namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>
    /// These attributes carry no members; they only mark code so nullable analysis can read them.
    /// </summary>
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
