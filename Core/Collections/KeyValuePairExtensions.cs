using System.Collections.Generic;

namespace Core.Collections
{
    /// <summary>
    /// Deconstruction of key-value pairs, which .NET Framework lacks.
    /// </summary>
    public static class KeyValuePairExtensions
    {
        /// <summary>
        /// The key and the value of the pair.
        /// </summary>
        public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
        {
            key = pair.Key;
            value = pair.Value;
        }
    }
}
