/*
 * Fluent definition of an extension property whose value is an ObjectExtensionCollection. Besides
 * what DefineExtensionProperty offers, it lets further extension descriptors be attached to the
 * property's CollectionExtensiblePropertyDescriptor.
 */
using System;
using System.Collections.Generic;
using This.Internal;

namespace This.Data
{
    /// <summary>
    /// 可定义的集合扩展属性
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <typeparam name="P"></typeparam>
    internal class DefineCollectionExtensionProperty<T, P> : DefineExtensionProperty<T, ObjectExtensionCollection>, IDefineCollectionExtensionProperty<T>
        where P : System.Collections.Generic.IEnumerable<object>
    {
        /// <summary>
        /// 可定义的集合扩展属性
        /// </summary>
        /// <param name="extensionDescriptor"></param>
        /// <param name="propertyDescriptor"></param>
        public DefineCollectionExtensionProperty(IObjectExtensionDescriptor extensionDescriptor, CollectionExtensiblePropertyDescriptor<T, P> propertyDescriptor) : base(extensionDescriptor, propertyDescriptor)
        {
        }

        /// <summary>
        /// 配置属性的内容扩展
        /// </summary>
        /// <param name="descriptor">要扩展的扩展描述器</param>
        /// <returns></returns>
        public IDefineCollectionExtensionProperty<T> ExtendsWith(IObjectExtensionDescriptor descriptor)
        {
            Guard.ThrowArgumentNullException(descriptor);
            // Only descriptors that also implement IObjectExtensionDescriptorInternal can be
            // attached; any other descriptor throws ArgumentException.
            if (!(descriptor is IObjectExtensionDescriptorInternal descriptorInternal))
                throw new System.ArgumentException("descriptor");

            // The cast holds because the constructor accepts only a
            // CollectionExtensiblePropertyDescriptor<T, P>. Returning this lets several
            // ExtendsWith calls be chained.
            CollectionExtensiblePropertyDescriptor<T, P> propertyDescriptorInternal = (CollectionExtensiblePropertyDescriptor<T, P>)propertyDescriptor;
            propertyDescriptorInternal.AddDescriptor(descriptorInternal);
            return this;
        }
    }
}
