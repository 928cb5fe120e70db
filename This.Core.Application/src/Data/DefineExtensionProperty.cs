/*
 * Fluent wrapper around one ExtensiblePropertyDescriptor. DependsOn records property names on that
 * descriptor, and Editor hands the same descriptor to a new ExtensionPropertyEditor. The extension
 * descriptor is kept for subclasses.
 */
using System;
using System.Linq.Expressions;
using This.Internal;

namespace This.Data
{
    /// <summary>
    /// 可定义的扩展属性
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <typeparam name="P"></typeparam>
    internal class DefineExtensionProperty<T, P> : IDefineExtensionProperty<T, P>
    {
        /// <summary>
        /// Protected so that subclasses such as DefineCollectionExtensionProperty can reach the
        /// descriptor they were built with.
        /// </summary>
        protected ExtensiblePropertyDescriptor propertyDescriptor;
        protected IObjectExtensionDescriptor extensionDescriptor;

        /// <summary>
        /// 可定义的扩展属性
        /// </summary>
        /// <param name="extensionDescriptor"></param>
        /// <param name="propertyDescriptor"></param>
        public DefineExtensionProperty(IObjectExtensionDescriptor extensionDescriptor, ExtensiblePropertyDescriptor propertyDescriptor)
        {
            this.propertyDescriptor = propertyDescriptor;
            this.extensionDescriptor = extensionDescriptor;
        }

        protected IDefineExtensionProperty<T, P> DependsOn(string propertyName)
        {
            // A null or empty name throws ArgumentException; any other name is passed to the
            // descriptor as it is.
            if (string.IsNullOrEmpty(propertyName))
                throw new ArgumentException("propertyName");

            propertyDescriptor.AddDependsOnPropertyName(propertyName);
            return this;
        }

        public IDefineExtensionProperty<T, P> DependsOn<V>(Expression<Func<T, V>> propertyExpression)
        {
            // The expression is validated by Guard and reduced to its property name, so x =>
            // x.Name records "Name" the same way the string overload would.
            Guard.ThrowIfWrongReflectedType(propertyExpression);
            string name = PropertySupport.ExtractPropertyName(propertyExpression);
            DependsOn(name);
            return this;
        }

        /// <summary>
        /// 创建映射器
        /// </summary>
        /// <returns></returns>
        public IExtensionPropertyEditor<T, P> Editor()
        {
            // Each call builds a new editor over the same descriptor.
            return new ExtensionPropertyEditor<T, P>(propertyDescriptor);
        }
    }
}
