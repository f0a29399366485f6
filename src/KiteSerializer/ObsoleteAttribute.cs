using System;

namespace KiteSerializer
{
    /// <summary>
    /// The field is no longer written, but a value stored by older saves under OriginalName (or
    /// under the field's own name when none is given) is still read into it for migration.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class ObsoleteAttribute : Attribute
    {
        public string OriginalName { get; set; }
    }
}
