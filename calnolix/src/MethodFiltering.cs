using System;

namespace calnolix
{
    /// <summary>
    /// Holds method filter settings and applies none of them itself.
    /// </summary>
    public class MethodFiltering
    {
        public int AllowedAccess { get; set; }

        /// <summary>
        /// Only Methods have include attribute will return
        /// </summary>
        public Attribute IncludedAttribute { get; set; }
    }
}
