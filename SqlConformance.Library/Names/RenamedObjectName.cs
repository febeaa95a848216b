namespace SqlConformance.Library.Names
{
    /// <summary>
    /// An object name with the new name it is to be given: Replace writes the new name at the
    /// original's segments.
    /// </summary>
    public class RenamedObjectName : ObjectName
    {
        public RenamedObjectName(ObjectName objectName, string newName) : base(newName, objectName.Segments)
        {
        }
    }
}
