/*
 * Marks a list property for SketchControl. Another property with an equal Key and sync set to true
 * becomes its selection property. Format is stored as the item format, and Header replaces the
 * property name.
 */
using System;
using System.Windows;
using System.Windows.Input;
using This.Behaviors;
using This.Internal;

namespace This.Prototyping
{
    [AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    public class SketchItemsPropertyAttribute :
        Attribute
    {
        public object Key { get; set; }
        public object Header { get; set; }
        public bool SelectionSync { get; set; }
        public string Format { get; set; }

        public SketchItemsPropertyAttribute(object key, bool sync = false, string format = null, object header = null)            
        {
            Header = header;
            SelectionSync = sync;
            Format = format;
            Key = key;
        }
    }
}
