using System.Linq;
using System.Reflection;

namespace Core.Objects
{
    /// <summary>
    /// Value equality: two objects of the same type are equal when all their [Equatable]
    /// properties are equal.
    /// </summary>
    public abstract class EquatableBase
    {
        public override bool Equals(object obj) =>
            obj != null && obj.GetType() == GetType() && values().SequenceEqual(((EquatableBase) obj).values());

        public override int GetHashCode() =>
            values().Aggregate(17, (hash, value) => unchecked(hash * 31 + (value?.GetHashCode() ?? 0)));

        private object[] values() => GetType()
            .GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(property => property.IsDefined(typeof(EquatableAttribute), true))
            .OrderBy(property => property.Name)
            .Select(property => property.GetValue(this))
            .ToArray();
    }
}
