using System.Collections.Generic;

namespace Core.Strings
{
    /// <summary>
    /// A list of text items that reads as the items joined with a separator.
    /// </summary>
    public class ListString
    {
        private readonly List<string> items = new List<string>();
        private readonly string separator;
        private readonly bool unique;

        /// <summary>
        /// Starts the list with the text.
        /// </summary>
        public ListString(string text, string separator) : this(text, separator, false)
        {
        }

        /// <summary>
        /// Starts the list with the text; when unique, an item already in the list is not added again.
        /// </summary>
        public ListString(string text, string separator, bool unique)
        {
            this.separator = separator;
            this.unique = unique;
            Text = text;
        }

        /// <summary>
        /// Reads the items joined with the separator; setting appends an item (empty text adds nothing).
        /// </summary>
        public string Text
        {
            get => string.Join(separator, items);
            set
            {
                if (!string.IsNullOrEmpty(value) && !(unique && items.Contains(value)))
                {
                    items.Add(value);
                }
            }
        }

        public override string ToString() => Text;

        /// <summary>
        /// The items joined with the separator.
        /// </summary>
        public static implicit operator string(ListString listString) => listString.Text;
    }
}
