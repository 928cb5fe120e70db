/*
 * Fluent configuration of an existing property of T, identified by name. The With methods look up
 * that property's PropertyValueBehavior on the extension descriptor and either add callbacks or
 * validators to it or set its converter; each returns this so calls chain. The OverrideWith
 * overloads instead register a new OverrideExtensiblePropertyDescriptor under the same name. They
 * then return a DefineExtensionProperty typed for the replacement value.
 */
using System;
using This.Internal;

namespace This.Data
{
    internal class DefineOriginProperty<T, P> : IDefineOriginProperty<T, P>, IDefineOriginProperty
    {
        private ObjectExtensionDescriptor<T> extensionDescriptor;
        private string propertyName;
        /// <summary>
        /// Set by the first successful OverrideWith; any later OverrideWith on this instance
        /// throws.
        /// </summary>
        private bool alreadyOverride;

        /// <summary>
        /// 可定义的原始属性
        /// </summary>
        /// <param name="extensionDescriptor"></param>
        /// <param name="propertyName"></param>
        public DefineOriginProperty(ObjectExtensionDescriptor<T> extensionDescriptor, string propertyName)
        {
            this.extensionDescriptor = extensionDescriptor;
            this.propertyName = propertyName;
        }

        /// <summary>
        /// 属性改变时通知
        /// </summary> 
        /// <param name="notify">通知方法</param>
        /// <returns></returns>
        public IDefineOriginProperty<T, P> WithNotifyPropertyChanged(Action<T, P, P> notify)
        {
            Guard.ThrowArgumentNullException(notify);

            // Callbacks accumulate: each call adds one more and keeps the earlier ones.
            PropertyValueBehavior behavior = extensionDescriptor.GetPropertyValueBehavior(propertyName);
            behavior.ChangeCallbacks.Add(new PropertyNotifyChange<T, P>(notify));
            return this;
        }

        /// <summary>
        /// 属性值验证
        /// </summary>
        /// <param name="validator">派生自CustomPropertyValidator验证器</param>
        /// <returns></returns>
        public IDefineOriginProperty<T, P> WithValidation(PropertyValidator<T, P> validator)
        {
            Guard.ThrowArgumentNullException(validator);
            PropertyValueBehavior behavior = extensionDescriptor.GetPropertyValueBehavior(propertyName);
            // These go to Validators, a list kept apart from ValidatorsWithReject, which the next
            // method fills.
            behavior.Validators.Add(validator);

            return this;
        }

        /// <summary>
        /// 属性值验证，无效数据将被拒绝
        /// </summary>
        /// <param name="validator">派生自CustomPropertyValidator验证器</param>
        /// <returns></returns>
        public IDefineOriginProperty<T, P> WithValidationAndReject(PropertyValidator<T, P> validator)
        {
            Guard.ThrowArgumentNullException(validator);
            PropertyValueBehavior behavior = extensionDescriptor.GetPropertyValueBehavior(propertyName);
            behavior.ValidatorsWithReject.Add(validator);

            return this;
        }

        /// <summary>
        /// 配置值转换
        /// </summary>
        /// <typeparam name="TPropertyNew">转换到类型</typeparam>
        /// <param name="convertAction">转换方法</param>
        /// <param name="convertBackAction">逆转换方法</param>
        /// <returns></returns>
        public IDefineOriginProperty<T, P> WithConverter<TPropertyNew>(Func<P, TPropertyNew> convertAction, Func<TPropertyNew, P> convertBackAction)
        {
            Guard.ThrowArgumentNullException(convertAction);
            Guard.ThrowArgumentNullException(convertBackAction);

            // The two delegates are wrapped into a ValueConverter and passed to the other
            // overload, so both overloads set the behaviour the same way.
            var converter = new ValueConverter<P, TPropertyNew>(convertAction, convertBackAction);
            return WithConverter(converter);
        }

        /// <summary>
        /// 配置值转换
        /// </summary>
        /// <typeparam name="TPropertyNew">转换到类型</typeparam>
        /// <param name="converter">值转换器</param>
        /// <returns></returns>
        public IDefineOriginProperty<T, P> WithConverter<TPropertyNew>(IValueConverter<P, TPropertyNew> converter)
        {
            Guard.ThrowArgumentNullException(converter);

            PropertyValueBehavior behavior = extensionDescriptor.GetPropertyValueBehavior(propertyName);
            // This is an assignment, not an addition: a later WithConverter replaces the previous
            // converter for this property.
            behavior.ValueConverter = new PropertyValueConverter<P, TPropertyNew>(converter);
            return this;
        }

        /// <summary>
        /// 重写属性值
        /// </summary>
        /// <typeparam name="TPropertyNew">重写后的属性类型</typeparam>
        /// <param name="defaultValue">重写后的默认值</param>
        /// <returns></returns>
        public IDefineExtensionProperty<T, TPropertyNew> OverrideWith<TPropertyNew>(TPropertyNew defaultValue)
        {
            // Checked before anything is built, so a second override leaves the extension
            // descriptor unchanged.
            ThrowAlreayOverridden();

            OverrideExtensiblePropertyDescriptor<T, P, TPropertyNew> propertyDescriptor = new OverrideExtensiblePropertyDescriptor<T, P, TPropertyNew>(propertyName, defaultValue);
            IObjectExtensionDescriptorInternal extensionDescriptorInternal = extensionDescriptor;
            // alreadyOverride is set only after Add returns, so if Add throws, the flag stays
            // false.
            extensionDescriptorInternal.Add(propertyDescriptor);
            alreadyOverride = true;
            // The returned wrapper holds the new descriptor, so DependsOn and Editor called on it
            // apply to the override rather than to the origin property.
            return new DefineExtensionProperty<T, TPropertyNew>(extensionDescriptor, propertyDescriptor);
        }

        /// <summary>
        /// 重写属性值
        /// </summary>
        /// <typeparam name="TPropertyNew">重写后的属性类型</typeparam>
        /// <param name="getAction">重写后的取值方法</param>
        /// <param name="setAction">重写后的赋值方法</param>
        /// <returns></returns>
        public IDefineExtensionProperty<T, TPropertyNew> OverrideWith<TPropertyNew>(Func<T, TPropertyNew> getAction, Action<TPropertyNew> setAction)
        {
            ThrowAlreayOverridden();

            OverrideExtensiblePropertyDescriptor<T, P, TPropertyNew> propertyDescriptor = new OverrideExtensiblePropertyDescriptor<T, P, TPropertyNew>(propertyName, getAction, setAction);
            IObjectExtensionDescriptorInternal extensionDescriptorInternal = extensionDescriptor;
            extensionDescriptorInternal.Add(propertyDescriptor);
            alreadyOverride = true;
            return new DefineExtensionProperty<T, TPropertyNew>(extensionDescriptor, propertyDescriptor);
        }

        /// <summary>
        /// 重写属性值
        /// </summary>
        /// <typeparam name="TPropertyNew">重写后的属性类型</typeparam>
        /// <param name="getAction">重写后的取值方法</param>
        /// <returns></returns>
        public IDefineExtensionProperty<T, TPropertyNew> OverrideWith<TPropertyNew>(Func<T, TPropertyNew> getAction)
        {
            // Passes a null setter, so the override is given only a getter.
            return OverrideWith<TPropertyNew>(getAction, null);
        }

        /// <summary>
        /// Throws InvalidOperationException naming the property and T once this instance has
        /// overridden the property.
        /// </summary>
        private void ThrowAlreayOverridden()
        {
            if (alreadyOverride)
                throw new InvalidOperationException(string.Format("Property '{0}' for type '{1}' already overridden.", propertyName, typeof(T)));
        }
    }
}
