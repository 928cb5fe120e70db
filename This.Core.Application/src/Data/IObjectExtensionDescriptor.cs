using System;
using System.Collections.Generic;

namespace This.Data
{
    /// <summary>
    /// Provides a common interface for all object extension descriptors
    /// </summary>
    public interface IObjectExtensionDescriptor
    {
        Type GetComponentType();

        IEnumerable<IOriginPropertyDescriptorSource> GetOriginDescriptors();

        /// <summary>
        /// Wraps origin in a new extension described by this descriptor.
        /// </summary>
        IObjectExtension CreateObjectExtension(object origin);
    }
}
