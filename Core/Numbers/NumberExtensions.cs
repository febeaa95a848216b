namespace Core.Numbers
{
    /// <summary>
    /// Range checks on numbers.
    /// </summary>
    public static class NumberExtensions
    {
        /// <summary>
        /// Starts a range check from the lower bound, included: value.Between(0).Until(count).
        /// </summary>
        public static Between Between(this int value, int lower) => new Between(value, lower);
    }
}
