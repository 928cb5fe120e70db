/*
 * Marks a property to be sketched as a collection; SketchCollectionProperty.Create copies these
 * settings onto the sketch property.
 */
using System;
using System.Windows.Controls;

namespace This.Prototyping {
    /// <summary>
    /// At most one instance per property, because AllowMultiple is false.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    public class SketchCollectionPropertyAttribute : System.Attribute {
        public string DisplayProperty { get; set; }
        public object Header { get; set; }
        public bool Selectable { get; set; }
        public string Format { get; set; }
        public SelectionMode SelectionMode { get; set; }


        /// <summary>
        /// All parameters are optional, so it can be written as
        /// [SketchCollectionProperty(DisplayProperty: "Name")]; any omitted value stays null, false
        /// or Single.
        /// </summary>
        public SketchCollectionPropertyAttribute(
            string DisplayProperty = null,
            bool Selectable = false, 
            string Format = null,
            object Header = null,
            SelectionMode SelectionMode = SelectionMode.Single) {

            this.Header = Header;
            this.DisplayProperty = DisplayProperty;
            this.Format = Format;
            this.Selectable = Selectable;
            this.SelectionMode = SelectionMode;
        }
    }
}
