namespace Core.Numbers
{
    /// <summary>
    /// A number with the lower bound of a range check; Until gives the upper bound.
    /// </summary>
    public class Between
    {
        private readonly int value;
        private readonly int lower;

        internal Between(int value, int lower)
        {
            this.value = value;
            this.lower = lower;
        }

        /// <summary>
        /// True when the number is from the lower bound up to, but not including, the upper bound.
        /// </summary>
        public bool Until(int upperExclusive) => value >= lower && value < upperExclusive;
    }
}
