namespace SqlConformance.Library.SqlConformance
{
    /// <summary>
    /// The checks a configuration can switch on; each finding names the check that found it.
    /// </summary>
    public enum ConfigurationType
    {
        Spelling,
        KeywordCase,
        Naming
    }
}
