using System;
using System.Collections.Generic;
using Core.Monads;

namespace Core.Collections
{
    /// <summary>
    /// A dictionary whose lookups give maybes; the indexer still throws on a missing key.
    /// </summary>
    public class Hash<TKey, TValue> : Dictionary<TKey, TValue>
    {
        /// <summary>
        /// True with the value when the key is present; false with the type's default otherwise.
        /// </summary>
        public bool If(TKey key, out TValue value) => TryGetValue(key, out value);

        /// <summary>
        /// True with the value when the key is present; false with the given default otherwise.
        /// </summary>
        public bool If(TKey key, out TValue value, TValue defaultValue)
        {
            if (TryGetValue(key, out value))
            {
                return true;
            }

            value = defaultValue;
            return false;
        }

        /// <summary>
        /// Some value when the key is present, else none.
        /// </summary>
        public IMaybe<TValue> Map(TKey key) => TryGetValue(key, out var value) ? value.Some() : MonadFunctions.none<TValue>();

        /// <summary>
        /// Sets the key to the value, adding it when missing, and gives the value it replaced, if any.
        /// </summary>
        public IMaybe<TValue> Replace(TKey key, TValue value)
        {
            var oldValue = Map(key);
            this[key] = value;
            return oldValue;
        }

        /// <summary>
        /// The value of the key, or one made by the factory, which is stored when add is true.
        /// </summary>
        public TValue Find(TKey key, Func<TKey, TValue> defaultFunc, bool addIfNotFound)
        {
            if (TryGetValue(key, out var value))
            {
                return value;
            }

            value = defaultFunc(key);
            if (addIfNotFound)
            {
                this[key] = value;
            }

            return value;
        }

        /// <summary>
        /// Moves the value of the old key to the new key; does nothing when the old key is missing.
        /// </summary>
        public void Move(TKey oldKey, TKey newKey)
        {
            if (TryGetValue(oldKey, out var value))
            {
                Remove(oldKey);
                this[newKey] = value;
            }
        }
    }
}
