namespace Core.Computers
{
    /// <summary>
    /// The path of a file.
    /// </summary>
    public class FileName
    {
        private FileName(string fullPath)
        {
            FullPath = fullPath;
        }

        /// <summary>
        /// The path as given.
        /// </summary>
        public string FullPath { get; }

        public override string ToString() => FullPath;

        /// <summary>
        /// The file at the path.
        /// </summary>
        public static explicit operator FileName(string fullPath) => new FileName(fullPath);
    }
}
