using System;
using Core.Monads;

namespace Core.Assertions
{
    /// <summary>
    /// A condition on a value that is read only when the assertion is turned into a result:
    /// assert(func).Must().Not.BeNull().OrFailure(message).
    /// </summary>
    public class Assertion<T>
    {
        private readonly Func<T> func;
        private readonly bool negated;
        private readonly Func<T, bool> condition;

        internal Assertion(Func<T> func, bool negated, Func<T, bool> condition)
        {
            this.func = func;
            this.negated = negated;
            this.condition = condition;
        }

        /// <summary>
        /// Begins the condition.
        /// </summary>
        public Assertion<T> Must() => this;

        /// <summary>
        /// Negates the condition that follows.
        /// </summary>
        public Assertion<T> Not => new Assertion<T>(func, !negated, condition);

        /// <summary>
        /// The value must be null (or, after Not, must not be).
        /// </summary>
        public Assertion<T> BeNull() => new Assertion<T>(func, negated, value => value == null);

        /// <summary>
        /// Success with the value when the condition holds, otherwise a failure with the message.
        /// </summary>
        public IResult<T> OrFailure(string message)
        {
            var value = func();
            return condition(value) != negated ? value.Success() : message.Failure<T>();
        }
    }
}
