/*
 * Presents a property of a wrapped object as a property of its ObjectExtension<T>, so reads and
 * writes on the extension reach the same property on the Origin instance. A read returns a held
 * rejected value if there is one, otherwise the origin's value, and then applies the optional
 * converter. A write converts the value back and runs the reject validators, which can hold the
 * value without writing it. Otherwise it writes to the origin, fires the property-level and
 * descriptor-level change callbacks, raises PropertyChanged and records the validation result.
 * Every component passed in must be an ObjectExtension<T>, because each helper casts to it.
 */
using This.Internal;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace This.Data
{
    /// <summary>
    /// <see cref="PropertyDescriptor"/> for use extensible properties.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    internal class OriginPropertyDescriptor<T> : PropertyDescriptor, IOriginPropertyDescriptor,IOriginPropertyDescriptorSource
    {
        /// <summary>
        /// The origin property.
        /// </summary>
        public PropertyDescriptor Origin { get; private set; }

        /// <summary>
        /// Property behaviors.
        /// </summary>
        public PropertyValueBehavior PropertyValueBehavior { get; private set; }

        /// <summary>
        /// original in <see cref="ObjectExtension{T}"/>.
        /// </summary>
        public OriginPropertyDescriptor(PropertyDescriptor origin, PropertyValueBehavior behavior) : base(origin.Name, (Attribute[])null)
        {
            // SetOriginDescriptor can replace Origin later, so every override reads the descriptor
            // that is current at call time.
            Origin = origin;
            PropertyValueBehavior = behavior;
        }

        //Always return ObjectExtension<T>
        /// <inheritdoc /> 
        public override Type ComponentType { get { return typeof(ObjectExtension<T>); } }
        /// <inheritdoc /> 
        public override bool IsReadOnly { get { return Origin.IsReadOnly; } }

        /// <inheritdoc /> 
        public override Type PropertyType { get { if (PropertyValueBehavior != null && PropertyValueBehavior.ValueConverter != null) return PropertyValueBehavior.ValueConverter.PropertyType; else return Origin.PropertyType; } }

        /// <inheritdoc/> 
        public override bool CanResetValue(object component)
        {
            return Origin.CanResetValue(GetOrigin(component));
        }


        /// <summary>
        /// Rejected values are kept per extension, so an instance that is shared between
        /// extensions does not share a rejected value.
        /// </summary>
        readonly ConditionalWeakTable<object, StrongBox<object>> invalidedValues = new ConditionalWeakTable<object, StrongBox<object>>();

        /// <inheritdoc />
        public override object GetValue(object component)
        {
            StrongBox<object> invalided;
            // A value held after a rejected write wins over the origin's value, so a reader sees
            // what was last set rather than the last accepted value. The table is keyed by the
            // extension object, so the entry does not keep that extension alive.
            object temp = invalidedValues.TryGetValue(component, out invalided) ? invalided.Value : Origin.GetValue(GetOrigin(component));

            // A held value was stored after ConvertBack, so converting it here gives the outer
            // type, the same as a value read from the origin.
            if (PropertyValueBehavior != null && PropertyValueBehavior.ValueConverter != null)
                temp = PropertyValueBehavior.ValueConverter.Convert(temp);
            return temp;
        }

        /// <inheritdoc />
        public override void ResetValue(object component)
        {
            Origin.ResetValue(GetOrigin(component));
            // A reset drops any held rejected value and clears this property's validation error,
            // so reads fall back to the reset origin value.
            invalidedValues.Remove(component);
            ObjectExtension<T> extension = GetExtension(component);
            extension.SetValidationError(this, Name, null, false);
        }

        /// <inheritdoc />
        public override void SetValue(object component, object value)
        {
            //Real value need to apply to orign.

            if (PropertyValueBehavior != null && PropertyValueBehavior.ValueConverter != null)
                value = PropertyValueBehavior.ValueConverter.ConvertBack(value);

            ObjectExtension<T> extension = GetExtension(component);
            T origin = extension.Origin;
            // An earlier rejected value is dropped first, so a write that later passes leaves
            // reads going to the origin again.
            invalidedValues.Remove(component);
            if (PropertyValueBehavior != null && PropertyValueBehavior.HasValidatorsWithReject)
            {
                // Each reject validator gets the origin, the converted-back value and the inner
                // descriptor. Errors are renamed to this descriptor's name so they are reported
                // against the extension's property.
                ValidationResult result = new ValidationResult(PropertyValueBehavior.ValidatorsWithReject.Select(v => v.Validate(origin, value, this.Origin)));
                if (result != null && !result.IsValid)
                    result.Errors.ForEach(e => e.PropertyName = this.Name);
                extension.SetValidationError(this, Name, result, true);
                if (result != null && !result.IsValid)
                {
                    // On rejection the origin is left untouched and the value is held. The early
                    // return skips the change callbacks, PropertyChanged and the ordinary
                    // validators.
                    invalidedValues.Add(component, new StrongBox<object>(value));
                    return;
                }
            }
            ObjectExtensionDescriptor<T> extensionDescriptor = GetDescriptor(component);
            bool hasExtensionChangeCallbacks = extensionDescriptor?.HasChangeCallbacks ?? false;
            bool hasChangeCallbacks = PropertyValueBehavior != null && PropertyValueBehavior.HasChangeCallbacks;
            bool needNotify = hasExtensionChangeCallbacks || hasChangeCallbacks;
            // The old value is read only when some callback will receive it, and it comes from the
            // origin, not from a held value.
            object oldValue = needNotify ? Origin.GetValue(origin) : null;
            Origin.SetValue(origin, value);
            if (hasChangeCallbacks)
                PropertyValueBehavior.ChangeCallbacks.ForEach(c => c.Notify(origin, Name, value, oldValue));

            if (hasExtensionChangeCallbacks)
                extensionDescriptor.ChangeCallbacks.ForEach(c => c.Notify(origin, Name, value, oldValue));

            // PropertyChanged is raised after both callback lists have run, so its handlers see
            // the origin already updated.
            extension?.RaisePropertyChanged(Name);
            if (PropertyValueBehavior != null && PropertyValueBehavior.HasValidators)
            {
                ValidationResult result = new ValidationResult(PropertyValueBehavior.Validators.Select(v => v.Validate(origin, value, this.Origin)));
                if (result != null && !result.IsValid)
                    result.Errors.ForEach(e => e.PropertyName = this.Name);
                // Ordinary validators run only after the write. Their errors are recorded with
                // false, unlike the reject path, and with no validators the error is cleared.
                extension.SetValidationError(this, Name, result, false);
            }
            else
                extension.SetValidationError(this, Name, null, false);
            
        }

        /// <inheritdoc />
        public override bool ShouldSerializeValue(object component)
        {
            return Origin.ShouldSerializeValue(GetOrigin(component));
        }

        private T GetOrigin(object extension)
        {
            ObjectExtension<T> objectExtension = GetExtension(extension);
            return objectExtension.Origin;
        }

        private ObjectExtension<T> GetExtension(object extension)
        {
            // The direct cast throws InvalidCastException for any component that is not an
            // ObjectExtension<T>.
            ObjectExtension<T> oExtension = (ObjectExtension<T>)extension;
            return oExtension;
        }
        private ObjectExtensionDescriptor<T> GetDescriptor(object extension)
        {
            ObjectExtension<T> oExtension = (ObjectExtension<T>)extension;
            return oExtension.Descriptor;
        }

        /// <inheritdoc />
        public void SetOriginDescriptor(PropertyDescriptor originDescriptor)
        {
            this.Origin = originDescriptor;
        }

        /// <inheritdoc />
        public PropertyDescriptor GetOriginDescriptor()
        {
            return Origin;
        }

        /// <inheritdoc />
        public PropertyDescriptor GetOuterDescriptor()
        {
            return this;
        }
    }
}
