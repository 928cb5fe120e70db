/*
 * Builds a sketch view of any object by reflecting over it. When Source changes, the control fills
 * its header, command list, property lists, list-valued item properties and sub-region list from
 * attributes on the object's type and on its public properties. By default Source follows
 * DataContext, so assigning a view model is enough. Subclasses set the protected flags in their
 * constructor to turn that off or to list unattributed properties. Each generated value is a
 * dependency property with a virtual change hook, and reactivating the use-case part forces a full
 * regeneration without changing Source.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using This.Behaviors;
using This.Internal;
using This.Regions;
using This.Prototyping;
using This.ViewModels;
using Microsoft.Xaml.Behaviors;
using This.Modularity;
using System.Windows.Controls.Primitives;

namespace This.Prototyping
{
    /// <summary>
    /// Derives from HeaderedContentControl so the generated header goes into Header, and implements
    /// IViewActivation so it is told when a use-case part is activated.
    /// </summary>
    public class SketchControl : 
        HeaderedContentControl, IViewActivation
    {
        /// <summary>
        /// Every dependency property here follows one pattern: a static callback casts the sender
        /// and passes the new and old values to a protected virtual overload of the same name,
        /// which subclasses can override.
        /// </summary>
        public static readonly DependencyProperty CommandsProperty =
            DependencyProperty.Register(nameof(Commands), typeof(IEnumerable<SketchCommand>), typeof(SketchControl),
                new UIPropertyMetadata(default(IEnumerable<SketchCommand>), OnCommandsChanged));

        public static readonly DependencyProperty PropertiesProperty =
            DependencyProperty.Register(nameof(Properties), typeof(IEnumerable<SketchProperty>), typeof(SketchControl),
                new UIPropertyMetadata(default(IEnumerable<SketchProperty>), OnPropertiesChanged));

        public static readonly DependencyProperty ItemsPropertiesProperty =
            DependencyProperty.Register(nameof(ItemsProperties), typeof(IEnumerable<SketchItemsProperty>), typeof(SketchControl),
                new UIPropertyMetadata(default(IEnumerable<SketchItemsProperty>), OnItemsPropertiesChanged));
        
        public static readonly DependencyProperty CollectionPropertiesProperty =
            DependencyProperty.Register(nameof(CollectionProperties), typeof(IEnumerable<SketchCollectionProperty>), typeof(SketchControl),
                new UIPropertyMetadata(default(IEnumerable<SketchCollectionProperty>), OnCollectionPropertiesChanged));

        public static readonly DependencyProperty SubRegionsProperty =
            DependencyProperty.Register(nameof(SubRegions), typeof(IEnumerable<SketchSubRegion>), typeof(SketchControl),
                new UIPropertyMetadata(default(IEnumerable<SketchSubRegion>), OnSubRegionsChanged));

        /// <summary>
        /// Derived rather than generated: OnSubRegionsChanged sets it to true only when SubRegions
        /// is non-null and has at least one entry.
        /// </summary>
        public static readonly DependencyProperty HasSubRegionsProperty =
            DependencyProperty.Register(nameof(HasSubRegions), typeof(bool), typeof(SketchControl),
                new UIPropertyMetadata(default(bool), OnHasSubRegionsChanged));
                
        /// <summary>
        /// Everything else is recomputed from this value in OnSourceChanged. WPF raises the
        /// callback only when the new value differs from the old one, so assigning the same object
        /// again regenerates nothing.
        /// </summary>
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register(nameof(Source), typeof(object), typeof(SketchControl),
                new UIPropertyMetadata(default(object), OnSourceChanged));

        /// <summary>
        /// These three flags are set only in constructors. They decide whether Source tracks
        /// DataContext, whether properties without SketchPropertyAttribute are still listed, and
        /// whether GenerateHeader may write Header.
        /// </summary>
        protected bool ShouldGenerateForDataContext { get; set; }
        protected bool ShouldGenerateLocalProperties { get; set; }
        protected bool ShouldGenerateHeader { get; set; }

        static SketchControl()
        {
            // Points the default style key at this type so WPF looks up a theme style keyed by
            // SketchControl instead of the HeaderedContentControl style.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(SketchControl), new FrameworkPropertyMetadata(typeof(SketchControl)));
        }

        public SketchControl()
        {
            // Defaults for sketching a view model: follow DataContext, list only attributed
            // properties, and generate a header.
            ShouldGenerateForDataContext = true;
            ShouldGenerateLocalProperties = false;
            ShouldGenerateHeader = true;

            // The flag is read on every change rather than here, so a subclass constructor that
            // clears it after this line still takes effect.
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A null DataContext sets Source to null. That clears Header and the generated lists,
            // except Commands, which becomes an empty list.
            if (ShouldGenerateForDataContext)
                Source = DataContext;
        }

        /// <summary>
        /// Builds the list-valued properties and pairs each with an optional selection property.
        /// Example: Items marked with key "a" and Selected marked with key "a" and sync true give
        /// one entry for Items whose PropertyInfoSelection is Selected, provided
        /// KeyOperations.IsKeyEqual treats the keys as equal. Selected itself is never listed.
        /// </summary>
        private void GenerateItemsProperties()
        {
            IEnumerable<SketchItemsProperty> result = null;
            if (Source != null)
            {
                // Collects each public property carrying the attribute, inherited declarations
                // included, together with its attribute. ToList fixes the set so both filters
                // below reuse one reflection pass.
                var properties = Source.GetType().GetProperties().Select(p => new { p, attr = (SketchItemsPropertyAttribute) p.GetCustomAttributes(typeof(SketchItemsPropertyAttribute), true).FirstOrDefault() }).Where(a => a.attr != null).Select(a => new { Attribute = a.attr, Property = a.p }).ToList();
                var orig = properties.Where(i => i.Attribute.SelectionSync == false);
                // A selection property without a key can never be matched, and it is also excluded
                // from orig, so it produces nothing.
                var sync = properties.Where(i => i.Attribute.SelectionSync && i.Attribute.Key != null);
                // With no non-selection property the result stays null rather than becoming an
                // empty list.
                if (orig.Any())
                {
                    // An unkeyed items property gets no selection partner, and among several
                    // matching selection properties the first in reflection order wins. Entries
                    // for which Create returns null, such as properties that are not IList, are
                    // skipped.
                    result = orig.Select(a => new { a, sa = a.Attribute.Key == null ? null : sync.FirstOrDefault(i => KeyOperations.IsKeyEqual(i.Attribute.Key, a.Attribute.Key)) })
                        .Select(a => new { a, prop = SketchItemsProperty.Create(Source, a.a.Attribute, a.a.Property, a.sa?.Property) })
                        .Where(a => a.prop != null)
                        .Select(a => a.prop)
                        .ToList();
                }
            }
            ItemsProperties = result;
        }

        /// <summary>
        /// Offers every public property to SketchCollectionProperty.Create, including those without
        /// the attribute (attr is then null), and relies on Create returning null to drop them.
        /// </summary>
        private void GenerateCollectionProperties()
        {
            IEnumerable<SketchCollectionProperty> result = null;
            if (Source != null)
            {
                // The query is not materialized, so reflection and Create run again each time
                // CollectionProperties is enumerated.
                result = Source.GetType().GetProperties().Select(p => new { p, attr = (SketchCollectionPropertyAttribute) p.GetCustomAttributes(typeof(SketchCollectionPropertyAttribute), true).FirstOrDefault() })
                    .Select(a => new { a, prop = SketchCollectionProperty.Create(Source, a.attr, a.p)})
                    .Where(a => a.prop != null)
                    .Select(a => a.prop);
            }
            CollectionProperties = result;
        }

        /// <summary>
        /// Which properties appear depends on FindAttribute and on what SketchProperty.Create
        /// accepts. Like CollectionProperties, the result is a lazy query.
        /// </summary>
        private void GenerateProperties()
        {
            IEnumerable<SketchProperty> result = null;
            if (Source != null)
            {
                // The last argument is the inverse of ShouldGenerateLocalProperties, so it is
                // false for every property whenever unattributed properties are being included.
                result = Source.GetType().GetProperties().Select(p => new { p, attr = FindAttribute(p) })
                    .Select(a => new { a, prop = SketchProperty.Create(Source, a.attr, a.p, !ShouldGenerateLocalProperties)})
                    .Where(a => a.prop != null)
                    .Select(a => a.prop);
            }
            Properties = result;
        }

        /// <summary>
        /// Returns the declared attribute. When local generation is on, a property without one gets
        /// a new attribute built from its name, so every public property reaches Create.
        /// </summary>
        private SketchPropertyAttribute FindAttribute(PropertyInfo info)
        {
            var attr = (SketchPropertyAttribute) info.GetCustomAttributes(typeof(SketchPropertyAttribute), true).FirstOrDefault();
            if (attr == null && ShouldGenerateLocalProperties)
                attr = new SketchPropertyAttribute(info.Name);
            return attr;
        }

        /// <summary>
        /// Commands is always a new list and never null. Command bindings from an
        /// ICommandBindingSource come first, then the view model's Commands. An object that is both
        /// contributes from both, and a Source that is neither, or null, yields an empty list.
        /// </summary>
        private void GenerateCommands()
        {
            var commands = new List<SketchCommand>();

            var cbs = Source as ICommandBindingSource;
            if (cbs != null)
                commands.AddRange(cbs.CommandBindings.Select(c => new SketchCommand(c)));

            var vm = Source as ViewModelBase;
            if (vm != null)
                commands.AddRange(vm.Commands.Select(c => new SketchCommand(c)));

            Commands = commands;
        }

        private void GenerateHeader()
        {
            // When header generation is off, Header is left untouched, so a value set in XAML or
            // by a subclass survives changes to Source.
            if (!ShouldGenerateHeader)
                return;

            object header = null;

            if (Source != null)
            {
                // A SketchHeaderAttribute on the type wins outright, even when its Header is null.
                // The fallbacks below run only when no such attribute exists.
                var attr = Source.GetType().GetCustomAttributes(typeof(SketchHeaderAttribute), true).FirstOrDefault();
                header = ((SketchHeaderAttribute) attr)?.Header;
                if (attr == null)
                {
                    if (header == null && Source is ViewModelBase)
                    {
                        var source = (ViewModelBase) Source;
                        // Uses the header of the current part's use case if it is non-empty.
                        // Otherwise the Type object itself becomes the header, so an unattributed,
                        // non-null Source always gets a header.
                        if (source.CurrentPart != null && source.CurrentPart.UseCase != null && !string.IsNullOrEmpty(source.CurrentPart.UseCase.Header))
                            header = source.CurrentPart.UseCase.Header;
                    }
                    if (header == null)
                        header = Source.GetType();
                }

            }

            // A null Source clears Header.
            Header = header;
        }

        /// <summary>
        /// Creates one SketchSubRegion for each SketchSubRegionAttribute on the type, keyed by its
        /// RegionKey. With no attributes it assigns null, which in turn sets HasSubRegions to
        /// false.
        /// </summary>
        private void GenerateSubRegions()
        {
            IEnumerable<SketchSubRegion> subs = null;

            if (Source != null)
            {
                var attrs = Source.GetType().GetCustomAttributes(typeof(SketchSubRegionAttribute), true).Cast<SketchSubRegionAttribute>();
                if (attrs.Any())
                    subs = attrs.Select(s => new SketchSubRegion(s.RegionKey)).ToList();
            }

            SubRegions = subs;
        }

        public IEnumerable<SketchCommand> Commands { get { return (IEnumerable<SketchCommand>) GetValue(CommandsProperty); } set { SetValue(CommandsProperty, value); } }
        protected virtual void OnCommandsChanged(IEnumerable<SketchCommand> newValue, IEnumerable<SketchCommand> oldValue) { }
        static void OnCommandsChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) { if (sender is SketchControl target) target.OnCommandsChanged((IEnumerable<SketchCommand>) e.NewValue, (IEnumerable<SketchCommand>) e.OldValue); }

        public IEnumerable<SketchProperty> Properties { get { return (IEnumerable<SketchProperty>) GetValue(PropertiesProperty); } set { SetValue(PropertiesProperty, value); } }
        protected virtual void OnPropertiesChanged(IEnumerable<SketchProperty> newValue, IEnumerable<SketchProperty> oldValue) { }
        static void OnPropertiesChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) { if (sender is SketchControl target) target.OnPropertiesChanged((IEnumerable<SketchProperty>) e.NewValue, (IEnumerable<SketchProperty>) e.OldValue); }

        public IEnumerable<SketchItemsProperty> ItemsProperties { get { return (IEnumerable<SketchItemsProperty>) GetValue(ItemsPropertiesProperty); } set { SetValue(ItemsPropertiesProperty, value); } }
        protected virtual void OnItemsPropertiesChanged(IEnumerable<SketchItemsProperty> newValue, IEnumerable<SketchItemsProperty> oldValue) { }
        static void OnItemsPropertiesChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) { if (sender is SketchControl target) target.OnItemsPropertiesChanged((IEnumerable<SketchItemsProperty>) e.NewValue, (IEnumerable<SketchItemsProperty>) e.OldValue); }

        public IEnumerable<SketchCollectionProperty> CollectionProperties { get { return (IEnumerable<SketchCollectionProperty>) GetValue(CollectionPropertiesProperty); } set { SetValue(CollectionPropertiesProperty, value); } }
        protected virtual void OnCollectionPropertiesChanged(IEnumerable<SketchCollectionProperty> newValue, IEnumerable<SketchCollectionProperty> oldValue) { }
        static void OnCollectionPropertiesChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) { if (sender is SketchControl target) target.OnCollectionPropertiesChanged((IEnumerable<SketchCollectionProperty>) e.NewValue, (IEnumerable<SketchCollectionProperty>) e.OldValue); }

        public IEnumerable<SketchSubRegion> SubRegions { get { return (IEnumerable<SketchSubRegion>) GetValue(SubRegionsProperty); } set { SetValue(SubRegionsProperty, value); } }
        /// <summary>
        /// Keeps HasSubRegions in step with SubRegions, so an override must call the base or set
        /// HasSubRegions itself.
        /// </summary>
        protected virtual void OnSubRegionsChanged(IEnumerable<SketchSubRegion> newValue, IEnumerable<SketchSubRegion> oldValue) { HasSubRegions = newValue != null && newValue.Any(); }
        static void OnSubRegionsChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) { if (sender is SketchControl target) target.OnSubRegionsChanged((IEnumerable<SketchSubRegion>) e.NewValue, (IEnumerable<SketchSubRegion>) e.OldValue); }
        
        public bool HasSubRegions { get { return (bool) GetValue(HasSubRegionsProperty); } set { SetValue(HasSubRegionsProperty, value); } }
        protected virtual void OnHasSubRegionsChanged(bool newValue, bool oldValue) { }
        static void OnHasSubRegionsChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) { if (sender is SketchControl target) target.OnHasSubRegionsChanged((bool) e.NewValue, (bool) e.OldValue); }

        public object Source { get { return GetValue(SourceProperty); } set { SetValue(SourceProperty, value); } }
        /// <summary>
        /// Each generator reads only Source and the flags, so they do not depend on one another;
        /// the order decides only which change hooks fire first. An override that skips the base
        /// disables all generation.
        /// </summary>
        protected virtual void OnSourceChanged(object newValue, object oldValue) { GenerateHeader(); GenerateCommands(); GenerateProperties(); GenerateCollectionProperties(); GenerateItemsProperties(); GenerateSubRegions(); }
        static void OnSourceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) { if (sender is SketchControl target) target.OnSourceChanged(e.NewValue, e.OldValue); }
       
        void IViewActivation.Activate(UseCasePart part)
        {
            // Only a reactivated part triggers work. OnSourceChanged is called directly, with the
            // same object as old and new value, because reassigning Source would not raise the
            // callback. This lets the lists and the header pick up state that changed in the
            // meantime, such as the use case header.
            if (part.IsReactivated)
            {
                if (Source != null) 
                    OnSourceChanged(Source, Source);
            }
        }

        /// <summary>
        /// Nothing is released on deactivation; the generated values remain until Source changes.
        /// </summary>
        void IViewActivation.Deactivate(UseCasePart part)
        {

        }

        bool IViewActivation.CanDeactivate(UseCasePart part)
        {
            // This control never blocks deactivation.
            return true;
        }
    }
}
