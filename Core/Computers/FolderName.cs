namespace Core.Computers
{
    /// <summary>
    /// The path of a folder.
    /// </summary>
    public class FolderName
    {
        private FolderName(string fullPath)
        {
            FullPath = fullPath;
        }

        /// <summary>
        /// The path as given.
        /// </summary>
        public string FullPath { get; }

        public override string ToString() => FullPath;

        /// <summary>
        /// The folder at the path.
        /// </summary>
        public static explicit operator FolderName(string fullPath) => new FolderName(fullPath);
    }
}
