/*
 * Internal side of an extension descriptor: selection and expand accessors, freezing, creating
 * extensions inside a collection, registering property descriptors and resolving dependencies. It
 * also repeats ICustomTypeDescriptor-style members so that type metadata can be served.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using This.Data;

namespace This.Data
{
    /// <summary>
    /// Provides internal definitions for the object extension descriptor.
    /// </summary>
    internal interface IObjectExtensionDescriptorInternal : IObjectExtensionDescriptor
    {
        ISelectableExtensiblePropertyDescriptor SelectablePropertyDescriptor { get; }

        IExpandableExtensiblePropertyDescriptor ExpandablePropertyDescriptor { get; }

        /// <summary>
        /// Freeze ends the phase in which descriptors are added.
        /// </summary>
        void Freeze();

        IObjectExtension CreateObjectExtension(object origin, ObjectExtensionCollection collection);

        IEnumerable<ExtensiblePropertyDescriptor> GetExtensibleDescriptors();

        void Add(ExtensiblePropertyDescriptor descriptor);

        void AddOriginWrapper(PropertyDescriptor descriptor);

        /// <summary>
        /// These members have the same signatures as System.ComponentModel.ICustomTypeDescriptor
        /// methods.
        /// </summary>
        AttributeCollection GetAttributes();
        string GetClassName();
        string GetComponentName();
        TypeConverter GetConverter();
        EventDescriptor GetDefaultEvent();
        PropertyDescriptor GetDefaultProperty();
        object GetEditor(Type editorBaseType);
        EventDescriptorCollection GetEvents(Attribute[] attributes);
        EventDescriptorCollection GetEvents();
        PropertyDescriptorCollection GetProperties(Attribute[] attributes);
        PropertyDescriptorCollection GetProperties();
        /// <summary>
        /// Returns the extensible properties registered as depending on the named property.
        /// </summary>
        IEnumerable<ExtensiblePropertyDescriptor> GetDependencies(string propertyName);
    }
}
