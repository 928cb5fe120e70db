using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;

namespace This.Data
{
	#region Origin Properties

	/// <summary>
	/// Untyped form, so that definitions of any property type share one dictionary.
	/// </summary>
	public interface IDefineOriginProperty
	{
	}

	/// <summary>
	/// Fluent setup for an extension property that wraps the origin's property. Each method returns
	/// the builder so calls can be chained.
	/// </summary>
	public interface IDefineOriginProperty<TComponent, TProperty> : IDefineOriginProperty
	{ 
		IDefineOriginProperty<TComponent, TProperty> WithNotifyPropertyChanged(Action<TComponent, TProperty, TProperty> notify);

		IDefineOriginProperty<TComponent, TProperty> WithValidation(PropertyValidator<TComponent, TProperty> validator);

		/// <summary>
		/// Overrides the property and sets the Reject-method to the normal Set-method, thus always overwriting the reject-counter.
		/// NOT meant for properties, that should ever be changed by the view in EDIT-Mode.
		/// </summary>
		IDefineOriginProperty<TComponent, TProperty> WithValidationAndReject(PropertyValidator<TComponent, TProperty> validator);

		/// <summary>
		/// convertAction maps the origin value to the shown value, and convertBackAction maps it
		/// back on write.
		/// </summary>
		IDefineOriginProperty<TComponent, TProperty> WithConverter<TPropertyNew>(Func<TProperty, TPropertyNew> convertAction, Func<TPropertyNew, TProperty> convertBackAction);

		IDefineOriginProperty<TComponent, TProperty> WithConverter<TPropertyNew>(IValueConverter<TProperty, TPropertyNew> converter);

        /// <summary>
        /// Replaces the origin property with an extension property of type TPropertyNew.
        /// </summary>
        IDefineExtensionProperty<TComponent, TPropertyNew> OverrideWith<TPropertyNew>(TPropertyNew defaultValue = default(TPropertyNew));

        IDefineExtensionProperty<TComponent, TPropertyNew> OverrideWith<TPropertyNew>(Func<TComponent, TPropertyNew> getAction, Action<TPropertyNew> setAction);

        /// <summary>
        /// Without a setter, the overriding property has no way to write back.
        /// </summary>
        IDefineExtensionProperty<TComponent, TPropertyNew> OverrideWith<TPropertyNew>(Func<TComponent, TPropertyNew> getAction);
    }
	#endregion
}
