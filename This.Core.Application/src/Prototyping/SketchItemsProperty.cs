/*
 * Describes a list-valued property of a sketched object and, when a matching selection property
 * exists, wires a ListBox's selection to it. Create filters candidates and fills in the header and
 * the format. CreateBinding builds on the base binding: for an IList selection property it adds a
 * behavior that syncs multi-selection, and otherwise it binds SelectedItem two-way.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using This.Behaviors;
using Microsoft.Xaml.Behaviors;

namespace This.Prototyping
{
    public class SketchItemsProperty :
        SketchProperty
    {
        /// <summary>
        /// Null when no keyed selection partner was found, in which case CreateBinding adds nothing
        /// to the base result.
        /// </summary>
        public PropertyInfo PropertyInfoSelection { get; private set; }
        public string ItemFormat { get; private set; }
        public bool HasItemFormat { get; private set; }
        public SketchItemsProperty(object source, object header, PropertyInfo propertyInfo, PropertyInfo propertyInfoSelection)
            : base(source, header, propertyInfo)
        {
            PropertyInfoSelection = propertyInfoSelection;
        }

        /// <summary>
        /// Returns null, which callers drop, when an argument is missing, the property cannot be
        /// read, or its declared type does not implement IList. Arrays and List&lt;T&gt; qualify; a
        /// property typed only as IEnumerable does not.
        /// </summary>
        internal static SketchItemsProperty Create(object source, SketchItemsPropertyAttribute attribute, PropertyInfo info, PropertyInfo infoSelection)
        {
            if (attribute == null || source == null || info == null)
                return null;
            if (!info.CanRead || !(info.MemberType == MemberTypes.Property))
                return null;

            var header = attribute.Header;
            // When the attribute has no header, the property name is used.
            if (header == null) header = info.Name;

            if (typeof(IList).IsAssignableFrom(info.PropertyType))
            {
                return new SketchItemsProperty(source, header, info, infoSelection)
                {
                    ItemFormat = attribute.Format
                };
            }
            return null;
        }

        public override object CreateBinding(IServiceProvider serviceProvider, DependencyObject target, DependencyProperty targetProperty)
        {
            var result = base.CreateBinding(serviceProvider, target, targetProperty);
            // Selection wiring is only added alongside the base result, which is returned
            // unchanged on every path.
            if (PropertyInfoSelection == null || PropertyInfoSelection.GetGetMethod() == null || !PropertyInfoSelection.CanRead)
                return result;

            // An IList selection property means multi-selection: the ListBox is switched from
            // Single to Extended, and a ListBoxSelectionSyncBehavior receives the list through a
            // one-way binding. Targets other than a ListBox get nothing.
            if (typeof(IList).IsAssignableFrom(PropertyInfoSelection.PropertyType))
            {
                var behaviors = Interaction.GetBehaviors(target);
                if (behaviors != null)
                {

                    if (target is ListBox)
                    {
                        var list = target as ListBox;
                        // Only Single is changed; a Multiple mode is kept.
                        if (list.SelectionMode == SelectionMode.Single)
                            list.SelectionMode = SelectionMode.Extended;

                        var sync = new ListBoxSelectionSyncBehavior(list);
                        var sbinding = new Binding(PropertyInfoSelection.Name);
                        sbinding.Source = Source;
                        sbinding.Mode = BindingMode.OneWay;
                        sbinding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                        BindingOperations.SetBinding(sync, ListBoxSelectionSyncBehavior.SelectedItemsProperty, sbinding);

                        behaviors.Add(sync);
                    }

                }
            }
            else
            {
                // A scalar selection property needs a setter because the SelectedItem binding is
                // two-way. The ListBox is forced to Single so that SelectedItem corresponds to
                // exactly one item.
                if (target is ListBox && (PropertyInfoSelection.GetSetMethod() != null ||
                    PropertyInfoSelection.CanWrite))
                {
                    // Single selection
                    var list = target as ListBox;
                    if (list.SelectionMode != SelectionMode.Single)
                        list.SelectionMode = SelectionMode.Single;

                    var binding = new Binding(PropertyInfoSelection.Name);
                    binding.Source = Source;
                    binding.Mode = BindingMode.TwoWay;
                    binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                    BindingOperations.SetBinding(list, Selector.SelectedItemProperty, binding);
                }
            }

            return result;
        }
    }
}
