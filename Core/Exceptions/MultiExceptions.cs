using System;
using System.Collections.Generic;
using System.Linq;

namespace Core.Exceptions
{
    /// <summary>
    /// Several exceptions as one; the message joins theirs.
    /// </summary>
    public class MultiExceptions : Exception
    {
        private readonly Exception[] exceptions;

        public MultiExceptions(IEnumerable<Exception> exceptions) : this(exceptions.ToArray())
        {
        }

        private MultiExceptions(Exception[] exceptions) : base(string.Join("; ", exceptions.Select(exception => exception.Message)))
        {
            this.exceptions = exceptions;
        }

        /// <summary>
        /// The exceptions of the given type, in order.
        /// </summary>
        public IEnumerable<T> Exceptions<T>() where T : Exception => exceptions.OfType<T>();
    }
}
