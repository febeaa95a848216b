using Core.Monads;
using SqlConformance.Library.Names;
using static Core.Monads.MonadFunctions;

namespace SqlConformance.Library.SqlConformance
{
    /// <summary>
    /// One finding of a check. A Spelling finding's message is the misspelled word itself; a Naming
    /// finding carries the object name it is about.
    /// </summary>
    public class NonConformance
    {
        public NonConformance(ConfigurationType type, string message, Segment segment)
        {
            Type = type;
            Message = message;
            Segment = segment;
            ObjectName = none<ObjectName>();
        }

        public NonConformance(ConfigurationType type, string message, Segment segment, ObjectName objectName)
            : this(type, message, segment)
        {
            ObjectName = objectName.Some();
        }

        public ConfigurationType Type { get; }

        public string Message { get; }

        public Segment Segment { get; internal set; }

        public IMaybe<ObjectName> ObjectName { get; internal set; }
    }
}
