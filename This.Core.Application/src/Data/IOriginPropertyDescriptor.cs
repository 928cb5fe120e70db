/*
 * Adds an internal setter for the origin descriptor to the descriptor-source contract.
 */
using System.ComponentModel;

namespace This.Data
{
    internal interface IOriginPropertyDescriptor : IOriginPropertyDescriptorSource
    {
        void SetOriginDescriptor(PropertyDescriptor originDescriptor);
    }
}
