using System;

namespace Core.Objects
{
    /// <summary>
    /// Marks a property of an EquatableBase that takes part in its equality.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class EquatableAttribute : Attribute
    {
    }
}
