/*
 * Marks a property for the sketch UI, at most once per property. A null Header makes
 * SketchProperty.Create fall back to the property name, and ReadyOnly forces a read-only text
 * property.
 */
using System;

namespace This.Prototyping
{
    [AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    public class SketchPropertyAttribute : Attribute
    {
        public object Header { get; set; }

        public bool ReadyOnly { get; set; }

        public SketchPropertyAttribute(object header)
        {
            this.Header = header;
        }

        public SketchPropertyAttribute()
        {
        }

        public SketchPropertyAttribute(object header, bool readOnly)
        {
            this.Header = header;
            this.ReadyOnly = readOnly;
        }

        public SketchPropertyAttribute(bool readOnly)
        {
            this.ReadyOnly = readOnly;
        }
    }
}
