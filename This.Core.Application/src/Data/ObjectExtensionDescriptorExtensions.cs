using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using This.Internal;

namespace This.Data
{
    /// <summary>
    /// ObjectExtensionDescriptorExtensions
    /// </summary>
    public static class ObjectExtensionDescriptorExtensions
    {
        /// <summary>
        /// Allow define extensible properties.
        /// <para>After extended, it will create a property on <see cref="ObjectExtension{T}"/></para>
        /// <para>Different from <see cref="Property"/>, it is a property only exists in  <see cref="ObjectExtension{T}"/>, and origin instance doesn't need it.</para>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="P"></typeparam>
        /// <param name="extensionDescriptor"></param>
        /// <param name="name">property name.</param>
        /// <param name="action">property get method.</param>
        /// <returns></returns>
        public static IDefineExtensionProperty<T, P> ExtendsWithProperty<T, P>(this ObjectExtensionDescriptor<T> extensionDescriptor, string name, Func<T, P> action)
        {
            // Every overload checks its arguments before anything is registered, so a null
            // argument throws and leaves the descriptor unchanged.
            Guard.ThrowArgumentNullException(extensionDescriptor);
            Guard.ThrowArgumentNullException(name);
            Guard.ThrowArgumentNullException(action);
            // The getter is not cached (cacheValue is false), so every read of the property calls
            // action again on the origin object.
            ReadOnlyExtensiblePropertyDescriptor<T, P> propertyDescriptor = new ReadOnlyExtensiblePropertyDescriptor<T, P>(name, action, false);
            // Add is reached through the internal interface, which keeps registration out of the
            // public surface of the descriptor.
            IObjectExtensionDescriptorInternal des = extensionDescriptor;
            des.Add(propertyDescriptor);
            // The returned wrapper keeps both the descriptor and the new property, so calls
            // chained on it configure this property only.
            return new DefineExtensionProperty<T, P>(extensionDescriptor, propertyDescriptor);
        }


        /// <summary>
        /// Allow define extensible properties.
        /// <para>After extended, it will create a property on <see cref="ObjectExtension{T}"/></para>
        /// <para>Different from <see cref="Property"/>, it is a property only exists in  <see cref="ObjectExtension{T}"/>, and origin instance doesn't need it.</para>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="P"></typeparam>
        /// <param name="extensionDescriptor"></param>
        /// <param name="name">property name.</param>
        /// <param name="action">property get method.</param>
        /// <returns></returns>
        public static IDefineExtensionProperty<T, P> ExtendsWithProperty<T, P>(this ObjectExtensionDescriptor<T> extensionDescriptor, string name, Func<IObjectExtension<T>, T, P> action)
        {
            Guard.ThrowArgumentNullException(extensionDescriptor);
            Guard.ThrowArgumentNullException(name);
            Guard.ThrowArgumentNullException(action);


            // This overload also passes the extension to the getter, so the value can depend on
            // other extended values as well as the origin.
            ReadOnlyExtensiblePropertyDescriptor<T, P> propertyDescriptor = new ReadOnlyExtensiblePropertyDescriptor<T, P>(name, action, false);
            IObjectExtensionDescriptorInternal des = extensionDescriptor;
            des.Add(propertyDescriptor);
            return new DefineExtensionProperty<T, P>(extensionDescriptor, propertyDescriptor);
        }


        /// <summary>
        /// Allow define extensible properties.
        /// <para>After extended, it will create a property on <see cref="ObjectExtension{T}"/></para>
        /// <para>Different from <see cref="Property"/>, it is a property only exists in  <see cref="ObjectExtension{T}"/>, and origin instance doesn't need it.</para>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="P"></typeparam>
        /// <param name="extensionDescriptor"></param>
        /// <param name="name">property name.</param>
        /// <param name="action">property get method.</param>
        /// <param name="readOnly">is read-only.</param>
        /// <returns></returns>
        public static IDefineExtensionProperty<T, P> ExtendsWithProperty<T, P>(this ObjectExtensionDescriptor<T> extensionDescriptor, string name, Func<T, P> action, bool readOnly)
        {
            Guard.ThrowArgumentNullException(extensionDescriptor);
            Guard.ThrowArgumentNullException(name);
            // The read-only case goes to the getter-only overload, which is where action is
            // null-checked; the writable path below does not check action here.
            if (readOnly)
                return ExtendsWithProperty(extensionDescriptor, name, action);

            // In the writable form, action supplies the value and later sets go into the
            // extension's own storage, leaving the origin object untouched.
            GetSetExtensiblePropertyDescriptor<T, P> propertyDescriptor = new GetSetExtensiblePropertyDescriptor<T, P>(name, action);
            IObjectExtensionDescriptorInternal des = extensionDescriptor;
            des.Add(propertyDescriptor);
            return new DefineExtensionProperty<T, P>(extensionDescriptor, propertyDescriptor);
        }


        /// <summary>
        /// Allow define extensible properties.
        /// <para>After extended, it will create a property on <see cref="ObjectExtension{T}"/>. </para>
        /// <para>Different from <see cref="Property"/>, it is a property only exists in  <see cref="ObjectExtension{T}"/>, and origin instance doesn't need it.</para>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="P"></typeparam>
        /// <param name="extensionDescriptor"></param>
        /// <param name="name">property name.</param>
        /// <param name="element">an element to specify the relationship with extended value.</param>
        /// <param name="getter">property get(extended value changed or element changed) method.</param>
        /// <param name="setter">property set method.</param>
        /// <returns></returns>
        public static IDefineExtensionProperty<T, P> ExtendsWithProperty<T, P, E>(this ObjectExtensionDescriptor<T> extensionDescriptor, string name, E element, Func<T, E, P> getter, Action<T, E, P> setter)
        {
            // The setter is not checked, so a null setter is passed through to the descriptor as
            // it stands.
            Guard.ThrowArgumentNullException(extensionDescriptor);
            Guard.ThrowArgumentNullException(name);
            Guard.ThrowArgumentNullException(getter);

            // The element is held by the descriptor and handed to both getter and setter, so one
            // getter can serve several properties that differ only by element.
            GetSetExtensiblePropertyDescriptor<T, P, E> propertyDescriptor = new GetSetExtensiblePropertyDescriptor<T, P, E>(name, element, getter, setter);
            IObjectExtensionDescriptorInternal des = extensionDescriptor;
            des.Add(propertyDescriptor);
            return new DefineExtensionProperty<T, P>(extensionDescriptor, propertyDescriptor);
        }


        /// <summary>
        /// Allow define extensible properties.
        /// <para>After extended, it will create a property on <see cref="ObjectExtension{T}"/>. </para>
        /// <para>Different from <see cref="Property"/>, it is a property only exists in  <see cref="ObjectExtension{T}"/>, and origin instance doesn't need it.</para>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="P"></typeparam>
        /// <param name="extensionDescriptor"></param>
        /// <param name="name">property name.</param>
        /// <param name="defaultValue">property default value.</param>
        /// <returns></returns>
        public static IDefineExtensionProperty<T, P> ExtendsWithProperty<T, P>(this ObjectExtensionDescriptor<T> extensionDescriptor, string name, P defaultValue)
        {
            Guard.ThrowArgumentNullException(extensionDescriptor);
            Guard.ThrowArgumentNullException(name);
            // No getter is involved; every extension starts from defaultValue, and the value is
            // then stored per extension.
            GetSetExtensiblePropertyDescriptor<T, P> propertyDescriptor = new GetSetExtensiblePropertyDescriptor<T, P>(name, defaultValue);
            IObjectExtensionDescriptorInternal des = extensionDescriptor;
            des.Add(propertyDescriptor);
            return new DefineExtensionProperty<T, P>(extensionDescriptor, propertyDescriptor);
        }


        /// <summary>
        /// <para>Indicates define a property which named <paramref name="propertyExpression"/></para>
        /// <para>If the property not overriden, A new value storage will create, And the properties in the <see cref="ObjectExtension{T}"/> point to it.</para>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="P"></typeparam>
        /// <param name="extensionDescriptor"></param>
        /// <param name="propertyExpression"></param>
        /// <returns></returns>
        public static IDefineOriginProperty<T, P> Property<T, P>(this ObjectExtensionDescriptor<T> extensionDescriptor, Expression<Func<T, P>> propertyExpression)
        {
            Guard.ThrowArgumentNullException(extensionDescriptor);
            Guard.ThrowArgumentNullException(propertyExpression);
            // This check runs before the name is extracted, so an expression that reflects a
            // property from the wrong type throws before anything is created.
            Guard.ThrowIfWrongReflectedType<T, P>(propertyExpression);
            // Get-or-create means asking twice for the same origin property returns the same
            // definition instead of adding a second one.
            return extensionDescriptor.GetOrCreateDefineOriginProperty(PropertySupport.ExtractPropertyName<T, P>(propertyExpression), propertyExpression);
        }


        /// <summary>
        /// Define a child property.
        /// <para>After extended, it will create a property on <see cref="ObjectExtension{T}"/>. </para>
        /// <para>Different from <see cref="Property"/>, it is a property only exists in  <see cref="ObjectExtension{T}"/>, and origin instance doesn't need it.</para>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="P"></typeparam>
        /// <param name="extensionDescriptor"></param>
        /// <param name="name">Property name</param>
        /// <param name="action">Get value method.</param>
        /// <returns></returns>
        public static IDefineCollectionExtensionProperty<T> ExtendsWithChildren<T, P>(this ObjectExtensionDescriptor<T> extensionDescriptor, string name, Func<IObjectExtension<T>, T, P> action) where P : IEnumerable<object>
        {
            Guard.ThrowArgumentNullException(extensionDescriptor);
            Guard.ThrowArgumentNullException(name);
            // The getter is not null-checked here, unlike ExtendsWithProperty.
            CollectionExtensiblePropertyDescriptor<T, P> propertyDescriptor = new CollectionExtensiblePropertyDescriptor<T, P>(name, action);
            IObjectExtensionDescriptorInternal des = extensionDescriptor;
            des.Add(propertyDescriptor);
            return new DefineCollectionExtensionProperty<T, P>(extensionDescriptor, propertyDescriptor);

        }

        /// <summary>
        /// Define a child property.
        /// <para>After extended, it will create a property on <see cref="ObjectExtension{T}"/>. </para>
        /// <para>Different from <see cref="Property"/>, it is a property only exists in  <see cref="ObjectExtension{T}"/>, and origin instance doesn't need it.</para>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="P"></typeparam>
        /// <param name="extensionDescriptor"></param>
        /// <param name="name">Property name</param>
        /// <param name="action">Get value method.</param>
        /// <returns></returns>
        public static IDefineCollectionExtensionProperty<T> ExtendsWithChildren<T, P>(this ObjectExtensionDescriptor<T> extensionDescriptor, string name, Func<T, P> action) where P : IEnumerable<object>
        {
            Guard.ThrowArgumentNullException(extensionDescriptor);
            Guard.ThrowArgumentNullException(name);
            CollectionExtensiblePropertyDescriptor<T, P> propertyDescriptor = new CollectionExtensiblePropertyDescriptor<T, P>(name, action);
            IObjectExtensionDescriptorInternal des = extensionDescriptor;
            des.Add(propertyDescriptor);
            return new DefineCollectionExtensionProperty<T, P>(extensionDescriptor, propertyDescriptor);

        }


        /// <summary>
        /// Defines a child property.
        /// <para>Indicates returns  to a property named <paramref name="propertyExpression"/>, And put <paramref name="action"/> invocation result as this property value.</para>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="P"></typeparam>
        /// <param name="extensionDescriptor"></param>
        /// <param name="propertyExpression">Property name expression.</param>
        /// <param name="action">Get value method.</param>
        /// <returns></returns>
        public static IDefineCollectionExtensionProperty<T> ExtendsWithChildren<T, P>(this ObjectExtensionDescriptor<T> extensionDescriptor, Expression<Func<T, P>> propertyExpression, Func<T, P> action) where P : IEnumerable<object>
        {
            Guard.ThrowArgumentNullException(extensionDescriptor);
            // The expression is not null-checked before this call, unlike Property.
            Guard.ThrowIfWrongReflectedType<T, P>(propertyExpression);
            CollectionExtensiblePropertyDescriptor<T, P> propertyDescriptor = new CollectionExtensiblePropertyDescriptor<T, P>(PropertySupport.ExtractPropertyName<T, P>(propertyExpression), action);
            IObjectExtensionDescriptorInternal des = extensionDescriptor;
            // The wrapper is registered over the origin property as well as added, so the origin
            // property of the same name resolves to the child list.
            des.AddOriginWrapper(propertyDescriptor);
            des.Add(propertyDescriptor);
            return new DefineCollectionExtensionProperty<T, P>(extensionDescriptor, propertyDescriptor);

        }


        /// <summary>
        /// Defines a child property.
        /// <para>Indicates returns  to a property named <paramref name="propertyExpression"/>, And put <paramref name="action"/> invocation result as this property value.</para>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="P"></typeparam>
        /// <param name="extensionDescriptor"></param>
        /// <param name="propertyExpression"></param>
        /// <returns></returns>
        public static IDefineCollectionExtensionProperty<T> ExtendsWithChildren<T, P>(this ObjectExtensionDescriptor<T> extensionDescriptor, Expression<Func<T, P>> propertyExpression) where P : IEnumerable<object>
        {
            Guard.ThrowArgumentNullException(extensionDescriptor);
            Guard.ThrowIfWrongReflectedType<T, P>(propertyExpression);
            // With no getter, the descriptor is built from the property name alone.
            CollectionExtensiblePropertyDescriptor<T, P> propertyDescriptor = new CollectionExtensiblePropertyDescriptor<T, P>(PropertySupport.ExtractPropertyName<T, P>(propertyExpression));
            IObjectExtensionDescriptorInternal des = extensionDescriptor;
            des.AddOriginWrapper(propertyDescriptor);
            des.Add(propertyDescriptor);
            return new DefineCollectionExtensionProperty<T, P>(extensionDescriptor, propertyDescriptor);

        }

        /// <summary>
        /// <para>Defines a property named <paramref name="name"/></para>
        /// <para>If the property not overriden, A new value storage will create, And the properties in the <see cref="ObjectExtension{T}"/> point to it.</para>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="extensionDescriptor"></param>
        /// <param name="name">The name of a property.</param>
        /// <param name="defaultValue">The default value of a property.</param>
        /// <returns></returns>
        public static IDefineExtensionProperty<T, bool> ExtendsAsSelectable<T>(this ObjectExtensionDescriptor<T> extensionDescriptor, string name, bool defaultValue)
        {
            Guard.ThrowArgumentNullException(extensionDescriptor);
            Guard.ThrowArgumentNullException(name);
            // The fixed default is shared by every item; use the Func overload when the initial
            // state depends on the item.
            var propertyDescriptor = new SelectableExtensiblePropertyDescriptor<T>(name, defaultValue);
            var des = (IObjectExtensionDescriptorInternal)extensionDescriptor;
            des.Add(propertyDescriptor);

            return new DefineExtensionProperty<T, bool>(extensionDescriptor, propertyDescriptor);
        }

        /// <summary>
        /// <para>Defines a property named <paramref name="name"/></para>
        /// <para>If the property not overriden, A new value storage will create, And the properties in the <see cref="ObjectExtension{T}"/> point to it.</para>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="extensionDescriptor"></param>
        /// <param name="name">The name of a property.</param>
        /// <param name="defaultValue">Returns the default value of a property.</param>
        /// <returns></returns>
        public static IDefineExtensionProperty<T, bool> ExtendsAsSelectable<T>(this ObjectExtensionDescriptor<T> extensionDescriptor, string name, Func<T, bool> defaultValue)
        {
            Guard.ThrowArgumentNullException(extensionDescriptor);
            Guard.ThrowArgumentNullException(name);
            var propertyDescriptor = new SelectableExtensiblePropertyDescriptor<T>(name, defaultValue);
            var des = (IObjectExtensionDescriptorInternal)extensionDescriptor;
            des.Add(propertyDescriptor);

            return new DefineExtensionProperty<T, bool>(extensionDescriptor, propertyDescriptor);
        }

        /// <summary>
        /// <para>Defines a property named "IsSelected"</para>
        /// <para>If the property not overriden, A new value storage will create, And the properties in the <see cref="ObjectExtension{T}"/> point to it.</para>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="extensionDescriptor"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static IDefineExtensionProperty<T, bool> ExtendsAsSelectable<T>(this ObjectExtensionDescriptor<T> extensionDescriptor, Func<T, bool> defaultValue)
        {
            // The name "IsSelected" is the default used when no name is given; defining it twice
            // on one descriptor registers two properties with the same name.
            return extensionDescriptor.ExtendsAsSelectable("IsSelected", defaultValue);
        }
        /// <summary>
        /// <para>Defines a property named "IsSelected"</para>
        /// <para>If the property not overriden, A new value storage will create, And the properties in the <see cref="ObjectExtension{T}"/> point to it.</para>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="extensionDescriptor"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static IDefineExtensionProperty<T, bool> ExtendsAsSelectable<T>(this ObjectExtensionDescriptor<T> extensionDescriptor, bool defaultValue)
        {
            return extensionDescriptor.ExtendsAsSelectable("IsSelected", defaultValue);
        }
        /// <summary>
        /// <para>Defines a property named "IsSelected"</para>
        /// <para>If the property not overriden, A new value storage will create, And the properties in the <see cref="ObjectExtension{T}"/> point to it.</para>
        /// <para>Default value : false</para>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="extensionDescriptor"></param>
        /// <returns></returns>
        public static IDefineExtensionProperty<T, bool> ExtendsAsSelectable<T>(this ObjectExtensionDescriptor<T> extensionDescriptor)
        {
            return extensionDescriptor.ExtendsAsSelectable("IsSelected", false);
        }


        /// <summary>
        /// <para>Defines a property named <paramref name="name"/></para>
        /// <para>If the property not overriden, A new value storage will create, And the properties in the <see cref="ObjectExtension{T}"/> point to it.</para>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="extensionDescriptor"></param>
        /// <param name="name">The name of a property.</param>
        /// <param name="defaultValue">The default value of a property.</param>
        /// <returns></returns>
        public static IDefineExtensionProperty<T, bool> ExtendsAsExpandable<T>(this ObjectExtensionDescriptor<T> extensionDescriptor, string name, bool defaultValue)
        {
            Guard.ThrowArgumentNullException(extensionDescriptor);
            Guard.ThrowArgumentNullException(name);
            // This mirrors ExtendsAsSelectable but uses the expandable descriptor.
            var propertyDescriptor = new ExpandableExtensiblePropertyDescriptor<T>(name, defaultValue);
            var des = (IObjectExtensionDescriptorInternal)extensionDescriptor;
            des.Add(propertyDescriptor);

            return new DefineExtensionProperty<T, bool>(extensionDescriptor, propertyDescriptor);
        }

        /// <summary>
        /// <para>Defines a property named <paramref name="name"/></para>
        /// <para>If the property not overriden, A new value storage will create, And the properties in the <see cref="ObjectExtension{T}"/> point to it.</para>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="extensionDescriptor"></param>
        /// <param name="name">The name of a property.</param>
        /// <param name="defaultValue">Returns the default value of a property.</param>
        /// <returns></returns>
        public static IDefineExtensionProperty<T, bool> ExtendsAsExpandable<T>(this ObjectExtensionDescriptor<T> extensionDescriptor, string name, Func<T, bool> defaultValue)
        {
            Guard.ThrowArgumentNullException(extensionDescriptor);
            Guard.ThrowArgumentNullException(name);
            var propertyDescriptor = new ExpandableExtensiblePropertyDescriptor<T>(name, defaultValue);
            var des = (IObjectExtensionDescriptorInternal)extensionDescriptor;
            des.Add(propertyDescriptor);

            return new DefineExtensionProperty<T, bool>(extensionDescriptor, propertyDescriptor);
        }

        /// <summary>
        /// <para>Defines a property named "IsExpanded"</para>
        /// <para>If the property not overriden, A new value storage will create, And the properties in the <see cref="ObjectExtension{T}"/> point to it.</para> 
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="extensionDescriptor"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static IDefineExtensionProperty<T, bool> ExtendsAsExpandable<T>(this ObjectExtensionDescriptor<T> extensionDescriptor, bool defaultValue)
        {
            // The name "IsExpanded" is the default used when no name is given.
            return extensionDescriptor.ExtendsAsExpandable("IsExpanded", defaultValue);
        }

        /// <summary>
        /// <para>Defines a property named "IsExpanded"</para>
        /// <para>If the property not overriden, A new value storage will create, And the properties in the <see cref="ObjectExtension{T}"/> point to it.</para>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="extensionDescriptor"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static IDefineExtensionProperty<T, bool> ExtendsAsExpandable<T>(this ObjectExtensionDescriptor<T> extensionDescriptor, Func<T, bool> defaultValue)
        {
            return extensionDescriptor.ExtendsAsExpandable("IsExpanded", defaultValue);
        }

        /// <summary>
        /// <para>Defines a property named "IsExpanded"</para>
        /// <para>If the property not overriden, A new value storage will create, And the properties in the <see cref="ObjectExtension{T}"/> point to it.</para>
        /// <para>Default value : false</para>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="extensionDescriptor"></param>
        /// <returns></returns>
        public static IDefineExtensionProperty<T, bool> ExtendsAsExpandable<T>(this ObjectExtensionDescriptor<T> extensionDescriptor)
        {
            return extensionDescriptor.ExtendsAsExpandable("IsExpanded", false);
        }



        /// <summary>
        /// Add a validator.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="extensionDescriptor"></param>
        /// <param name="validator">validator</param>
        public static ObjectExtensionDescriptor<T> WithValidation<T>(this ObjectExtensionDescriptor<T> extensionDescriptor, IObjectValidator<T> validator)
        {
            // The descriptor is not null-checked, so a null descriptor throws
            // NullReferenceException here rather than ArgumentNullException.
            extensionDescriptor.AddValidator(validator);
            return extensionDescriptor;
        }


        /// <summary>
        /// Add a validator.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="extensionDescriptor"></param>
        /// <param name="validator">validator</param>
        public static ObjectExtensionDescriptor WithValidation<T>(this ObjectExtensionDescriptor extensionDescriptor, IObjectValidator validator)
        {
            extensionDescriptor.AddValidator(validator);
            return extensionDescriptor;
        }


        /// <summary>
        /// Notify a event when any of this descriptor's properties changed.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="extensionDescriptor"></param>
        /// <param name="notify">event method.</param>
        public static ObjectExtensionDescriptor<T> WithNotifyPropertyChanged<T>(this ObjectExtensionDescriptor<T> extensionDescriptor, Action<T, string, object, object> notify)
        {
            Guard.ThrowArgumentNullException(notify);
            // The callback runs for every property of the descriptor and receives the property
            // name together with the new and old values.
            extensionDescriptor.ChangeCallbacks.Add(new PropertyNotifyChange<T, object>(notify));

            return extensionDescriptor;
        }
        /// <summary>
        /// Notify a event when any of this descriptor's properties changed.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="extensionDescriptor"></param>
        /// <param name="notify">event method.</param>
        public static ObjectExtensionDescriptor WithNotifyPropertyChanged<T>(this ObjectExtensionDescriptor extensionDescriptor, Action<object, string, object, object> notify)
        {
            Guard.ThrowArgumentNullException(notify);
            // This untyped form takes the item as object, so it fits descriptors whose item type
            // is not known at compile time.
            extensionDescriptor.ChangeCallbacks.Add(new PropertyNotifyChange<object, object>(notify));

            return extensionDescriptor;
        }
    }
}
