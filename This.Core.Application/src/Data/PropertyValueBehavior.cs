using System;
using System.Collections.Generic;

namespace This.Data
{
    /// <summary>
    /// The behaviors for property.
    /// </summary>
    internal class PropertyValueBehavior
    {
        /// <summary>
        /// The value converter.
        /// </summary>
        public PropertyValueConverter ValueConverter { get; set; }

        /// <summary>
        /// <see langword="True"/> if current value in <see cref="ObjectExtension{T}"/> should be validated after changed.
        /// <see langword="False"/>, or current value will not change.
        /// </summary>
        public bool HasValidators { get { return validators != null; } }

        /// <summary>
        /// The lists are created lazily on first access, so any access to Validators makes
        /// HasValidators true, even if the list is left empty.
        /// </summary>
        private List<IPropertyValidator> validators;

        /// <summary>
        /// The value level validators.
        /// </summary>
        public List<IPropertyValidator> Validators
        {
            get
            {
                if (validators == null) validators = new List<IPropertyValidator>();
                return validators;
            }
        }


        /// <summary>
        /// <see langword="True"/> if current value should be validated after changed , and while await set the origin value.
        /// <see langword="False"/>, or current value will already in origin.
        /// </summary>
        public bool HasValidatorsWithReject { get { return validatorsWithReject != null; } }


        private List<IPropertyValidator> validatorsWithReject;


        /// <summary>
        /// The value level validators.
        /// </summary>
        public List<IPropertyValidator> ValidatorsWithReject
        {
            get
            {
                // Any access to ValidatorsWithReject makes HasValidatorsWithReject true, which
                // sends every later set through the reject check.
                if (validatorsWithReject == null) validatorsWithReject = new List<IPropertyValidator>();
                return validatorsWithReject;
            }
        }

        private List<IPropertyNotifyChange> changeCallbacks;

        /// <summary>
        /// The value change callbacks.
        /// </summary>
        public List<IPropertyNotifyChange> ChangeCallbacks
        {
            get
            {
                // Any access to ChangeCallbacks makes HasChangeCallbacks true, so the old value is
                // then read on every set.
                if (changeCallbacks == null) changeCallbacks = new List<IPropertyNotifyChange>();
                return changeCallbacks;
            }
        }

        /// <summary>
        /// if value has change callbacks
        /// </summary>
        public bool HasChangeCallbacks { get { return changeCallbacks != null; } }

    }
}
