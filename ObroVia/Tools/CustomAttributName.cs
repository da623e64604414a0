/*
 * Attribute that attaches one name string, given when it is constructed, to a property.
 */
using System;
using System.Linq.Expressions;

namespace ObroVia.Tools
{
    /// <summary>
    /// Each property can carry at most one instance, and the compiler rejects it on any other
    /// target.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class CustomAttributName : Attribute
    {
        public string Name { get; set; }
        public CustomAttributName(string name)
        {
            this.Name = name;
        }
    }
}
