/*
 * Wraps one property of a source object for a generated editing UI: its header, its PropertyInfo
 * and whether it can be read and written through public accessors. Create is the factory. It first
 * tries every ISketchPropertyFactory from the ServiceLocator, then builds a SketchTextProperty for
 * simple scalars and enums or a read-only SketchComplexProperty for non-indexed class-typed
 * properties. It returns null otherwise. CreateBinding then binds a WPF dependency property of a
 * target element to the wrapped property, with a mode derived from those read and write flags.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Data;
using This.Internal;
using This.ServiceLocation;
using This.ViewModels;

namespace This.Prototyping
{
    public class SketchProperty : NotificationObject
    {
        public object Source { get; private set; }

        public object Header { get; private set; }

        public PropertyInfo PropertyInfo { get; private set; }

        public bool CanRead { get; private set; }

        public bool CanWrite { get; protected set; }

        public SketchProperty(object source, object header, PropertyInfo propertyInfo)
        {
            Guard.ThrowArgumentNullException(source, "source");
            Guard.ThrowArgumentNullException(header, "header");
            Guard.ThrowArgumentNullException(propertyInfo, "propertyInfo");

            Source = source;
            Header = header;
            PropertyInfo = propertyInfo;

            // GetSetMethod() without arguments returns only a public setter, so a property with a
            // private setter ends up not writable; the getter is handled the same way.
            CanWrite = PropertyInfo.CanWrite;
            if (CanWrite)
            {
                CanWrite = PropertyInfo.GetSetMethod() != null;
            }

            CanRead = PropertyInfo.CanRead;
            if (CanRead)
            {
                CanRead = PropertyInfo.GetGetMethod() != null;
            }
        }

        /// <summary>
        /// Returns null for missing arguments, unreadable properties and unsupported types, so
        /// callers must skip nulls.
        /// </summary>
        internal static SketchProperty Create(object source, SketchPropertyAttribute attribute, PropertyInfo info, bool expandLocalProperty)
        {
            if (attribute == null || source == null || info == null)
                return null;

            if (!info.CanRead || info.MemberType != MemberTypes.Property)
                return null;

            object header = attribute.Header;
            if (header == null)
            {
                // Without an explicit header the property name is shown, e.g. "Name" for a Name
                // property.
                header = info.Name;
            }

            if (ServiceLocator.Current != null)
            {
                var customFactories = ServiceLocator.Current.GetAllInstances<ISketchPropertyFactory>();
                if (customFactories != null)
                {
                    // The first custom factory that returns non-null wins, and it overrides the
                    // built-in type rules below.
                    foreach (ISketchPropertyFactory customFactory in customFactories)
                    {
                        SketchProperty sp = customFactory.Create(source, attribute, info, expandLocalProperty);
                        if (sp != null)
                            return sp;
                    }
                }
            }

            if (info.PropertyType == typeof(string) ||
                info.PropertyType == typeof(int) ||
                info.PropertyType == typeof(bool) ||
                info.PropertyType == typeof(ushort) ||
                info.PropertyType == typeof(uint) ||
                info.PropertyType == typeof(byte) ||
                info.PropertyType == typeof(float) ||
                info.PropertyType == typeof(int?) ||
                info.PropertyType == typeof(bool?) ||
                info.PropertyType == typeof(ushort?) ||
                info.PropertyType == typeof(uint?) ||
                info.PropertyType == typeof(byte?) ||
                info.PropertyType == typeof(float?) ||
                info.PropertyType.IsEnum)
            {
                var v = new SketchTextProperty(source, header, info);
                // Enums and properties marked ReadyOnly are exposed read-only even when a public
                // setter exists.
                if (attribute.ReadyOnly || info.PropertyType.IsEnum)
                    v.CanWrite = false;

                return v;
            }
            else if (info.PropertyType.IsClass && info.GetGetMethod() != null && info.GetIndexParameters().Length == 0)
            {
                // The current value is read once, at creation, and may be null; later
                // reassignments of the property are not picked up by this wrapper.
                object innerSource = info.GetGetMethod().Invoke(source, null);
                var props = new SketchComplexProperty(source, header, info, innerSource, expandLocalProperty);
                props.CanWrite = false;
                return props;
            }

            return null;
        }

        public virtual object CreateBinding(IServiceProvider serviceProvider, DependencyObject target, DependencyProperty targetProperty)
        {
            Guard.ThrowArgumentNullException(serviceProvider, "serviceProvider");
            Guard.ThrowArgumentNullException(target, "target");
            Guard.ThrowArgumentNullException(targetProperty, "targetProperty");

            // A property with neither public accessor cannot be bound.
            if (!CanRead && !CanWrite)
                throw new InvalidOperationException();

            // The path is the property name, resolved against Source rather than the target's
            // DataContext.
            var binding = new Binding(PropertyInfo.Name);
            binding.Source = Source;
            binding.Mode = GetMode(CanWrite, CanRead);

            // Writes reach the source on every change, not on focus loss.
            binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;

            BindingOperations.SetBinding(target, targetProperty, binding);

            // The binding is both applied to the target and returned as the value ProvideValue
            // gives for it.
            object setterValue = binding.ProvideValue(serviceProvider);
            return setterValue;
        }

        /// <summary>
        /// Read+write gives Default, which defers to the target property's own default mode.
        /// Write-only gives OneWayToSource, and read-only gives OneWay.
        /// </summary>
        protected BindingMode GetMode(bool canWrite, bool canRead)
        {
            if (canWrite && canRead)
                return BindingMode.Default;
            else if (canWrite)
                return BindingMode.OneWayToSource;
            else
                return BindingMode.OneWay;
        }
    }
}
