/*
 * Declares the fluent setup for expand tracking on items of type T, and an editor that expands or
 * collapses items, or their ascendants, by model or by extension. An internal descriptor interface
 * reads, sets and initializes the expanded state of an extension object.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace This.Data
{
	#region Notify Expand

	/// <summary>
	/// Each configuration call returns the same interface, so the calls can be chained before
	/// Editor is requested.
	/// </summary>
	public interface IDefineNotifyExpandedChanged<T>
	{
		IDefineNotifyExpandedChanged<T> AutoExpandFirst();

		IDefineNotifyExpandedChanged<T> AutoExpand(Func<T, bool> predicate);

		IDefineNotifyExpandedChanged<T> WithTree();

		IExpandEditor<T> Editor();
	}

	public delegate void ExpandedEvent(object sender, object item);

	/// <summary>
	/// Extends the bool group editor with overloads that accept either models or their
	/// IObjectExtension wrappers, singly or in sequences.
	/// </summary>
	public interface IExpandEditor<T> : IPropertyValueGroupEditor<T, bool>
	{
		void Expand(IEnumerable<T> items);

		void ExpandAscendants(IEnumerable<T> items);

		void Expand(IEnumerable<IObjectExtension> extensions);

		void ExpandAscendants(IEnumerable<IObjectExtension> extensions);

		void Expand(T item);

		void ExpandAscendants(T item);

		void Expand(IObjectExtension extensions);

		void ExpandAscendants(IObjectExtension extensions);

		void Collapse(IEnumerable<T> items);

		void Collapse(IEnumerable<IObjectExtension> extensions);

		void Collapse(T item);

		void Collapse(IObjectExtension extensions);
	}

	/// <summary>
	/// Works on untyped extension objects so it can sit on any descriptor.
	/// </summary>
	internal interface IExpandableExtensiblePropertyDescriptor
	{
		bool IsExpanded(object extension);

		void SetExpanded(object extension, bool value);

		void InitExpanded(object extension);
	}

	#endregion
}
