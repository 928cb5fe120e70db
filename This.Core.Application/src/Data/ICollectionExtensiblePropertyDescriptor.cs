/*
 * Declares the fluent setup for a collection-valued extension property, whose ExtendsWith attaches
 * a descriptor. An internal interface gives the children and the collection of a component.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace This.Data
{
	#region Collection definition

	public interface IDefineCollectionExtensionProperty<T> : IDefineExtensionProperty<T, ObjectExtensionCollection>
	{ 
		IDefineCollectionExtensionProperty<T> ExtendsWith(IObjectExtensionDescriptor descriptor);
	}
	#endregion
	#region Collection declaration

	/// <summary>
	/// Gives an extension's child extensions and the collection they live in.
	/// </summary>
	internal interface ICollectionExtensiblePropertyDescriptor
	{
		IEnumerable<IObjectExtension> GetChildren(IObjectExtension component);

		ObjectExtensionCollection GetCollection(IObjectExtension component);
	}

	#endregion
}
