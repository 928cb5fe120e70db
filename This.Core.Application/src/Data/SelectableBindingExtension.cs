/*
 * Markup extension that binds the target dependency property one-way to a path. It also attaches a
 * SelectionOperatorBehavior whose Source is bound to that same path and RelativeSource, so the
 * element's selection follows the bound value.
 */
using Microsoft.Xaml.Behaviors;
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace This.Data
{
    /// <summary>
    /// Bind the current item selected and <see cref="ItemsControl.SelectedItem"/> of target <see cref="ItemsControl"/>.
    /// </summary>
    public class SelectableBindingExtension : MarkupExtension
    {
        private string path;

        /// <summary>
        /// The source of bind selected
        /// </summary>
        public RelativeSource RelativeSource { get; set; }

        /// <summary>
        /// Create new instance.
        /// </summary>
        /// <param name="path"></param>
        public SelectableBindingExtension(string path)
        {
            this.path = path;
        }

        /// <inheritdoc />
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            IProvideValueTarget target = null;
            if (serviceProvider != null)
                target = serviceProvider.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget;
            if (target == null)
                throw new InvalidOperationException();


            FrameworkElement item = target.TargetObject as FrameworkElement;
            // When the target is not a FrameworkElement, as inside a template, returning the
            // extension itself lets it be evaluated again on the real element.
            if (item == null)
                return this;
            DependencyProperty dp = target.TargetProperty as DependencyProperty;
            if (dp == null)
                throw new InvalidOperationException();

            Binding binding = new Binding(path);
            if (RelativeSource != null)
                binding.RelativeSource = RelativeSource;
            binding.Mode = BindingMode.OneWay;
            BindingOperations.SetBinding(item, dp, binding);
            // The value returned is what the binding provides for this target, so the property
            // gets its current bound value at once.
            object value = binding.ProvideValue(serviceProvider);



            //Set selection state.
            var behavior = new Behaviors.SelectionOperatorBehavior();
            // The behavior gets its own Binding instance with the same path and RelativeSource
            // rather than reusing the one already set on the element.
            Binding sourceBinding = new Binding(path);
            if (RelativeSource != null)
                sourceBinding.RelativeSource = RelativeSource;
            sourceBinding.Mode = BindingMode.OneWay;
            BindingOperations.SetBinding(behavior, Behaviors.SelectionOperatorBehavior.SourceProperty, sourceBinding);
            Interaction.GetBehaviors(item).Add(behavior);

            return value;
        }
    }
}
