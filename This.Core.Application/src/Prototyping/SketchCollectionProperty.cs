/*
 * Sketch property for properties whose type is ObjectExtensionCollection or derived from it,
 * configured from a SketchCollectionPropertyAttribute. Create checks the attribute, the source and
 * the PropertyInfo, then copies the attribute's settings onto a new instance. CreateBinding builds
 * the base binding first and then applies those settings to the list control that receives it.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using This.Data;
using This.Internal;
using This.ViewModels;

namespace This.Prototyping {
    public class SketchCollectionProperty : SketchProperty {

        public string DisplayProperty { get; private set; }
        public bool Selectable { get; private set; }
        public string ItemFormat { get; private set; }
        public SelectionMode SelectionMode { get; private set; }

        
        public SketchCollectionProperty(object source, object header, PropertyInfo propertyInfo)
            : base(source, header, propertyInfo) {
        }



        /// <summary>
        /// Returns null instead of throwing when the attribute or source is null, the member is not
        /// a readable property, or its type is not assignable to ObjectExtensionCollection.
        /// </summary>
        internal static SketchCollectionProperty Create(object source, SketchCollectionPropertyAttribute attribute, PropertyInfo info) {
            if(attribute == null || source == null) return null;

            if(!info.CanRead || info.MemberType != MemberTypes.Property)
                return null;

            object header = attribute.Header;
            // Without an explicit header, the property name is shown.
            if(header == null) header = info.Name;

            if(typeof(ObjectExtensionCollection).IsAssignableFrom(info.PropertyType))
                return new SketchCollectionProperty(source, header, info) { ItemFormat = attribute.Format, Selectable = attribute.Selectable, DisplayProperty = attribute.DisplayProperty, SelectionMode = attribute.SelectionMode };

            return null;
        }

        public override object CreateBinding(IServiceProvider serviceProvider, DependencyObject target, DependencyProperty targetProperty) {
            object result = base.CreateBinding(serviceProvider, target, targetProperty);

            // DisplayMemberPath is only written when DisplayProperty is set, so a path already on
            // the control is kept.
            if(target is ItemsControl ic && this.DisplayProperty != null)
                ic.DisplayMemberPath = this.DisplayProperty;

            // ListBox derives from ItemsControl, so a ListBox can get both DisplayMemberPath and
            // SelectionMode; SelectionMode is always overwritten, with Single when the attribute
            // left the default.
            if(target is ListBox lb) {
                lb.SelectionMode = this.SelectionMode;
            }

            return result;
        }
    }
}
