/*
 * Adds no behavior of its own; SketchProperty.Create uses this type for scalar and enum
 * properties.
 */
using System.Reflection;
using System.Windows;

namespace This.Prototyping
{
    public class SketchTextProperty : SketchProperty
    {
        public SketchTextProperty(object source, object header, PropertyInfo propertyInfo) :
            base(source, header, propertyInfo)
        {
        }
    }
}
