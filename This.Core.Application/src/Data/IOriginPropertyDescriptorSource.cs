/*
 * Exposes two property descriptors, an origin one and an outer one.
 */
using System.ComponentModel;

namespace This.Data
{
    public interface IOriginPropertyDescriptorSource
    {
        PropertyDescriptor GetOriginDescriptor();
        PropertyDescriptor GetOuterDescriptor();
    }
}
