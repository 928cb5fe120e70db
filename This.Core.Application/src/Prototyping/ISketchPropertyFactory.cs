/*
 * Builds a SketchProperty from a source object, its attribute and reflected PropertyInfo.
 */
using System.Reflection;

namespace This.Prototyping
{
    public interface ISketchPropertyFactory
    {
        SketchProperty Create(object source, SketchPropertyAttribute attribute, PropertyInfo info, bool expandLocalProperty);
    }
}
