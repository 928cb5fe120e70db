/*
 * Describes a component type to System.ComponentModel consumers and creates ObjectExtension
 * instances for its values. While unfrozen it collects extensible properties, origin-property
 * wrappers, value behaviors and validators; Freeze then caches the type's TypeDescriptor metadata
 * once and builds a merged, read-only property collection. Most metadata getters call Freeze
 * first, and the registration methods call ThrowFreeze, so every registration must finish before
 * the first read of properties, attributes, events, converter or class name. GetEditor and the
 * attribute-filtered GetEvents query TypeDescriptor directly on every call, without caching.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using This.Internal;

namespace This.Data
{
    public class ObjectExtensionDescriptor<T> : IObjectExtensionDescriptorInternal, IObjectExtensionDescriptor
    {
        public Type ComponentType { get; private set; }
        /// <summary>
        /// Set only at the very end of Freeze, so calls made during Freeze itself, such as
        /// GetPropertyValueBehavior, still pass ThrowFreeze.
        /// </summary>
        private bool isFreeze;
        private AttributeCollection attributes;
        private string className;
        private string componentName;
        private TypeConverter converter;
        private EventDescriptor defaultEvent;
        private PropertyDescriptor defaultProperty;
        private EventDescriptorCollection events;
        private PropertyDescriptorCollection properties;
        /// <summary>
        /// Add order is kept: these descriptors follow the origin properties in the merged
        /// collection in the order they were added.
        /// </summary>
        private List<ExtensiblePropertyDescriptor> extensionProperties;
        /// <summary>
        /// Matched by name during Freeze; a wrapper replaces the default OriginPropertyDescriptor
        /// for the origin property of that name.
        /// </summary>
        private List<PropertyDescriptor> originWrapperDescriptors;
        private List<IPropertyNotifyChange> changeCallbacks;

        /// <summary>
        /// Each slot holds at most one descriptor, filled by Add.
        /// </summary>
        private ISelectableExtensiblePropertyDescriptor selectableDescriptor;
        private IExpandableExtensiblePropertyDescriptor expandableDescriptor;

        internal List<IObjectValidator> Validators { get; private set; }

        /// <summary>
        /// Keyed by property name, one definition per name.
        /// </summary>
        internal Dictionary<string, IDefineOriginProperty> originDefinitions;

        private Dictionary<string, PropertyValueBehavior> propertyValueBehaviors;

        /// <summary>
        /// Protected so that a subclass can describe a component type other than T, as the
        /// non-generic descriptor does with object.
        /// </summary>
        protected ObjectExtensionDescriptor(Type componentType)
        {
            Guard.ThrowArgumentNullException(componentType);

            this.ComponentType = componentType;
            this.propertyValueBehaviors = new Dictionary<string, PropertyValueBehavior>();
            this.originDefinitions = new Dictionary<string, IDefineOriginProperty>();
            this.extensionProperties = new List<ExtensiblePropertyDescriptor>();
            this.originWrapperDescriptors = new List<PropertyDescriptor>();
            this.Validators = new List<IObjectValidator>();
        }

        public ObjectExtensionDescriptor() : this(typeof(T)) { }

        /// <summary>
        /// Creates the extension without a collection.
        /// </summary>
        public ObjectExtension<T> CreateObjectExtension(T origin)
        {
            Guard.ThrowArgumentNullException(origin);

            return this.CreateObjectExtension(origin, null);
        }

        /// <summary>
        /// Idempotent: the first call fixes all cached metadata, and later registrations throw.
        /// </summary>
        public void Freeze()
        {
            if (this.isFreeze)
                return;

            this.className = this.ComponentType.FullName;
            this.componentName = this.ComponentType.Name;
            this.attributes = TypeDescriptor.GetAttributes(this.ComponentType);
            this.converter = TypeDescriptor.GetConverter(this.ComponentType);
            this.defaultEvent = TypeDescriptor.GetDefaultEvent(this.ComponentType);
            this.defaultProperty = TypeDescriptor.GetDefaultProperty(this.ComponentType);
            this.events = TypeDescriptor.GetEvents(this.ComponentType);
            // The second constructor argument makes the merged collection read-only.
            this.properties = new PropertyDescriptorCollection(this.Get(TypeDescriptor.GetProperties(this.ComponentType)), true);

            this.isFreeze = true;
        }

        void IObjectExtensionDescriptorInternal.Freeze()
        {
            this.Freeze();
        }

        IExpandableExtensiblePropertyDescriptor IObjectExtensionDescriptorInternal.ExpandablePropertyDescriptor
        {
            get { return this.expandableDescriptor; }
        }

        ISelectableExtensiblePropertyDescriptor IObjectExtensionDescriptorInternal.SelectablePropertyDescriptor
        {
            get { return this.selectableDescriptor; }
        }

        IEnumerable<ExtensiblePropertyDescriptor> IObjectExtensionDescriptorInternal.GetExtensibleDescriptors()
        {
            return this.extensionProperties;
        }

        AttributeCollection IObjectExtensionDescriptorInternal.GetAttributes()
        {
            this.Freeze();

            return this.attributes;
        }

        String IObjectExtensionDescriptorInternal.GetClassName()
        {
            this.Freeze();

            return this.className;
        }

        String IObjectExtensionDescriptorInternal.GetComponentName()
        {
            this.Freeze();

            return this.componentName;
        }

        TypeConverter IObjectExtensionDescriptorInternal.GetConverter()
        {
            this.Freeze();

            return this.converter;
        }

        EventDescriptor IObjectExtensionDescriptorInternal.GetDefaultEvent()
        {
            this.Freeze();

            return this.defaultEvent;
        }

        PropertyDescriptor IObjectExtensionDescriptorInternal.GetDefaultProperty()
        {
            this.Freeze();

            return this.defaultProperty;
        }

        /// <summary>
        /// Not cached and does not freeze.
        /// </summary>
        object IObjectExtensionDescriptorInternal.GetEditor(Type editorBaseType)
        {
            return TypeDescriptor.GetEditor(this.ComponentType, editorBaseType, true);
        }

        EventDescriptorCollection IObjectExtensionDescriptorInternal.GetEvents(Attribute[] attributes)
        {
            return TypeDescriptor.GetEvents(this.ComponentType, attributes, true);
        }

        EventDescriptorCollection IObjectExtensionDescriptorInternal.GetEvents()
        {
            this.Freeze();

            return this.events;
        }

        /// <summary>
        /// The attributes argument is ignored; the same frozen collection is returned as by the
        /// parameterless overload.
        /// </summary>
        PropertyDescriptorCollection IObjectExtensionDescriptorInternal.GetProperties(Attribute[] attributes)
        {
            this.Freeze();

            return this.properties;
        }

        PropertyDescriptorCollection IObjectExtensionDescriptorInternal.GetProperties()
        {
            this.Freeze();

            return this.properties;
        }

        /// <summary>
        /// Iterator method: nothing runs, Freeze included, until enumeration starts; a null or
        /// empty name yields an empty sequence.
        /// </summary>
        IEnumerable<ExtensiblePropertyDescriptor> IObjectExtensionDescriptorInternal.GetDependencies(string propertyName)
        {
            if (string.IsNullOrEmpty(propertyName))
                yield break;

            this.Freeze();

            foreach (var item in this.extensionProperties)
            {
                if (!item.DependsOn(propertyName))
                    continue;

                yield return item;
            }
        }

        IObjectExtension IObjectExtensionDescriptorInternal.CreateObjectExtension(object origin, ObjectExtensionCollection collection)
        {
            Guard.ThrowArgumentNullException(origin);

            // The cast throws InvalidCastException when origin is not a T.
            return this.CreateObjectExtension((T)origin, collection);
        }

        Type IObjectExtensionDescriptor.GetComponentType()
        {
            return this.ComponentType;
        }

        /// <summary>
        /// Wrappers must be added before Freeze, because they are used only while Freeze builds the
        /// merged properties.
        /// </summary>
        void IObjectExtensionDescriptorInternal.AddOriginWrapper(PropertyDescriptor descriptor)
        {
            Guard.ThrowArgumentNullException(descriptor);
            this.ThrowFreeze();

            this.originWrapperDescriptors.Add(descriptor);
        }

        IEnumerable<IOriginPropertyDescriptorSource> IObjectExtensionDescriptor.GetOriginDescriptors()
        {
            this.Freeze();
            // Returns only the frozen properties that implement IOriginPropertyDescriptorSource.
            return this.properties.OfType<IOriginPropertyDescriptorSource>();
        }

        IObjectExtension IObjectExtensionDescriptor.CreateObjectExtension(object origin)
        {
            return this.CreateObjectExtension((T)origin);
        }

        /// <summary>
        /// Get behavior for property value changed
        /// </summary>
        /// <param name="name">Origin source property name.</param>
        internal PropertyValueBehavior GetPropertyValueBehavior(string name)
        {
            Guard.ThrowArgumentNullException(name);
            // Freeze reaches this method through GetOriginDescriptor before isFreeze is set; a
            // call after Freeze throws.
            this.ThrowFreeze();

            PropertyValueBehavior valueBehavior = null;
            // One behavior per origin property name, created on first request and then shared with
            // that property's OriginPropertyDescriptor.
            if (!this.propertyValueBehaviors.TryGetValue(name, out valueBehavior))
            {
                valueBehavior = new PropertyValueBehavior();
                this.propertyValueBehaviors[name] = valueBehavior;
            }

            return valueBehavior;
        }

        internal List<IPropertyNotifyChange> ChangeCallbacks
        {
            get
            {
                // Created lazily, so HasChangeCallbacks can report whether any list exists without
                // allocating one.
                if (this.changeCallbacks == null)
                    this.changeCallbacks = new List<IPropertyNotifyChange>();

                return this.changeCallbacks;
            }
        }

        internal bool HasChangeCallbacks
        {
            get { return this.changeCallbacks != null; }
        }

        void IObjectExtensionDescriptorInternal.Add(ExtensiblePropertyDescriptor descriptor)
        {
            Guard.ThrowArgumentNullException(descriptor);
            this.ThrowFreeze();

            this.extensionProperties.Add(descriptor);

            // At most one selectable and one expandable descriptor per type; a second of either
            // kind throws ArgumentException, and a descriptor implementing both interfaces fills
            // both slots.
            if (descriptor is ISelectableExtensiblePropertyDescriptor)
            {
                if (this.selectableDescriptor != null)
                    throw new System.ArgumentException("Selectable already defined.");

                this.selectableDescriptor = (ISelectableExtensiblePropertyDescriptor)descriptor;
            }

            if (descriptor is IExpandableExtensiblePropertyDescriptor)
            {
                if (this.expandableDescriptor != null)
                    throw new System.ArgumentException("Expandable already defined.");

                this.expandableDescriptor = (IExpandableExtensiblePropertyDescriptor)descriptor;
            }
        }

        /// <summary>
        /// The first call for a name fixes P; a later call with the same name but another P throws
        /// InvalidCastException at the cast.
        /// </summary>
        internal IDefineOriginProperty<T, P> GetOrCreateDefineOriginProperty<P>(string name, Expression<Func<T, P>> expression)
        {
            IDefineOriginProperty define = null;
            if (!this.originDefinitions.TryGetValue(name, out define))
            {
                define = new DefineOriginProperty<T, P>(this, name);
                this.originDefinitions[name] = define;
            }

            return (IDefineOriginProperty<T, P>)define;
        }

        /// <summary>
        /// Overridden by the subclass form to construct C instead of the plain
        /// ObjectExtension&lt;T&gt;.
        /// </summary>
        internal virtual ObjectExtension<T> CreateObjectExtension(T origin, ObjectExtensionCollection collection)
        {
            Guard.ThrowArgumentNullException(origin);

            var objectExtension = new ObjectExtension<T>(this, origin);

            if (collection != null)
                objectExtension.Collection = collection;

            return objectExtension;
        }

        /// <summary>
        /// Has no freeze check, so validators can also be added after Freeze.
        /// </summary>
        internal void AddValidator(IObjectValidator validator)
        {
            Guard.ThrowArgumentNullException(validator);

            this.Validators.Add(validator);
        }

        /// <summary>
        /// Example: a type with properties A, B and C, plus extension properties X and an override
        /// for B, yields [wrapped A, wrapped C, B override, X]: overridden origin properties are
        /// dropped and every extension property is appended in add order.
        /// </summary>
        private PropertyDescriptor[] Get(PropertyDescriptorCollection props)
        {
            var baseProps = new List<PropertyDescriptor>();
            foreach (PropertyDescriptor prop in props)
                baseProps.Add(prop);

            var overrideProps = this.extensionProperties.OfType<IOverrideExtensiblePropertyDescriptor>().ToList();
            foreach (var overrideProp in overrideProps)
            {
                var baseProp = baseProps.FirstOrDefault(o => o.Name == overrideProp.Name);
                // Overriding a name the component type does not expose makes Freeze throw
                // InvalidOperationException.
                if (baseProp == null)
                    throw new InvalidOperationException($"Property '{overrideProp.Name}' not found in '{this.ComponentType}' for override.");

                baseProps.Remove(baseProp);
            }

            var mergedProps = new List<PropertyDescriptor>();

            mergedProps.AddRange(baseProps.Select(o => this.GetOriginDescriptor(o)));

            mergedProps.AddRange(this.extensionProperties);

            return mergedProps.ToArray();
        }

        private PropertyDescriptor GetOriginDescriptor(PropertyDescriptor originDescriptor)
        {
            PropertyDescriptor descriptor = this.originWrapperDescriptors.FirstOrDefault(c => c.Name == originDescriptor.Name);
            if (descriptor != null)
            {
                var propertyDescriptor = descriptor as IOriginPropertyDescriptor;
                // A wrapper that implements IOriginPropertyDescriptor receives the real descriptor
                // so it can reach the underlying property; other wrappers are returned unchanged.
                if (propertyDescriptor != null)
                    propertyDescriptor.SetOriginDescriptor(originDescriptor);

                return descriptor;
            }

            // Properties without a wrapper get the default wrapper paired with the per-name value
            // behavior.
            return new OriginPropertyDescriptor<T>(originDescriptor, this.GetPropertyValueBehavior(originDescriptor.Name));
        }

        private void ThrowFreeze()
        {
            if (this.isFreeze)
                throw new InvalidOperationException("ObjectExtensionDescriptor already freezed.");
        }
    }
}
