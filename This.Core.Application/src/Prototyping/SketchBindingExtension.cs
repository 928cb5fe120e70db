/*
 * Markup extension that builds a binding by delegating to the SketchProperty found in the target
 * element's DataContext, passing along the target element and dependency property. When there is
 * no element or no DataContext yet, it returns the extension object itself instead of a binding.
 */
using System;
using System.Windows;
using System.Windows.Markup;
using This.Internal;

namespace This.Prototyping {
    public class SketchBindingExtension : MarkupExtension {

        public SketchBindingExtension() {
        }

        public override Object ProvideValue(IServiceProvider serviceProvider) {
            IProvideValueTarget provideValueTarget = null;
            if(serviceProvider != null)
                provideValueTarget = serviceProvider.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget;

            // Throws when there is no service provider or it offers no IProvideValueTarget.
            if(provideValueTarget == null)
                throw new InvalidOperationException();

            FrameworkElement frameworkElement = provideValueTarget.TargetObject as FrameworkElement;
            // A target that is not a FrameworkElement, or has a null DataContext, is not an error
            // here: the extension returns itself.
            if(frameworkElement == null || frameworkElement.DataContext == null) return this;

            // Once a DataContext exists, both a dependency-property target and a SketchProperty
            // DataContext are required, or InvalidOperationException is thrown.
            DependencyProperty dependencyProperty = provideValueTarget.TargetProperty as DependencyProperty;
            if(dependencyProperty == null)
                throw new InvalidOperationException();
            SketchProperty sketchProperty = frameworkElement.DataContext as SketchProperty;
            if(sketchProperty == null)
                throw new InvalidOperationException();

            object result = sketchProperty.CreateBinding(serviceProvider, frameworkElement, dependencyProperty); ;

            return result;
        }
    }
}
