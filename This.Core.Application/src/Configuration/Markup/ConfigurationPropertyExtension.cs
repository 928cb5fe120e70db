/*
 * Base for markup extensions that bind a target dependency property two-way to the extension's own
 * Value. Subclasses supply GetValue, which receives Default as the fallback, and SetValue, which
 * stores a new value. ProvideValue creates the binding with this object as source, so later writes
 * from the target flow through SetValue and raise PropertyChanged.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace This.Configuration.Markup
{
    /// <summary>
    /// Implements INotifyPropertyChanged so the binding built in ProvideValue sees changes made
    /// through Value.
    /// </summary>
    public abstract class ConfigurationPropertyExtension<T> : MarkupExtension, System.ComponentModel.INotifyPropertyChanged
    {
        protected abstract T GetValue(T defaultValue);

        protected abstract void SetValue(T value);

        public T Default { get; set; }

        public string Key { get; set; }

        public ConfigurationPropertyExtension() { }

        public ConfigurationPropertyExtension(T defaultValue) { Default = defaultValue; }

        public virtual T Value
        {
            get
            {
                // Reads through the subclass each time, so a change in the backing store appears
                // only when the binding re-reads Value.
                return GetValue(Default);
            }
            set
            {
                SetValue(value);
                // Raised after storing, so a re-read by the binding sees the new value.
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Value"));
            }
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            IProvideValueTarget target = null;
            if (serviceProvider != null)
                target = serviceProvider.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget;
            // Throws when there is no service provider or no IProvideValueTarget, because the
            // binding needs a concrete target.
            if (target == null)
                throw new InvalidOperationException();

            var targetObject = target.TargetObject as DependencyObject;
            var targetProperty = target.TargetProperty as DependencyProperty;

            // The extension only works on a DependencyObject target and a DependencyProperty, not
            // on plain CLR properties.
            if (targetObject == null)
                throw new InvalidOperationException();
            if (targetProperty == null)
                throw new InvalidOperationException();

            var binding = new Binding("Value");
            binding.Source = this;
            binding.Mode = BindingMode.TwoWay;
            // PropertyChanged pushes every change of the target property into SetValue at once,
            // not on focus loss.
            binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
            BindingOperations.SetBinding(targetObject, targetProperty, binding);

            // Returns what the binding itself provides for the same target.
            var result = binding.ProvideValue(serviceProvider);

            return result;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }
}
