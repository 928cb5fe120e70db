/*
 * Fluent setup for an extension property of type P on T: DependsOn takes a property expression,
 * and Editor ends the chain.
 */
using System;
using System.Linq.Expressions;

namespace This.Data
{
	#region Extension definition

	public interface IDefineExtensionProperty<T, P>
	{
		IDefineExtensionProperty<T, P> DependsOn<V>(Expression<Func<T, V>> propertyExpression);

		IExtensionPropertyEditor<T, P> Editor();
	}
	#endregion
}
