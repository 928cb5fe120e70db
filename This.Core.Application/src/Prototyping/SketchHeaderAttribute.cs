/*
 * Class-level attribute whose Header value SketchControl uses as is, ahead of the use case header
 * and the type fallback.
 */
using System;
using System.Windows;
using This.Behaviors;
using This.Internal;

namespace This.Prototyping
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
    public class SketchHeaderAttribute : Attribute
    {
        public object Header { get; set; }

        public SketchHeaderAttribute(object header)
        {
            Header = header;
        }
    }
}
