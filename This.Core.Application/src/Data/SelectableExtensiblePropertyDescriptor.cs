/*
 * Links a boolean extension property to the selection operator. Writing the property also pushes
 * the value into the extension's selector operator, and the interface methods let that operator
 * read, write and initialise the flag through untyped extensions.
 */
namespace This.Data
{
    class SelectableExtensiblePropertyDescriptor<T> : GetSetExtensiblePropertyDescriptor<T, bool>, ISelectableExtensiblePropertyDescriptor
    {
        public SelectableExtensiblePropertyDescriptor(string name, bool defaultValue) : base(name, defaultValue)
        {
        }

        public SelectableExtensiblePropertyDescriptor(string name, System.Func<T, bool> defaultValueGetter) : base(name, defaultValueGetter)
        {
        }

        protected override void SetValue(ObjectExtension<T> extension, bool value)
        {
            base.SetValue(extension, value);

            // The two-argument SetState does not delegate back to the descriptor, so this sync
            // ends here instead of looping.
            var op = extension.GetSelectorOperator();
            op?.SetState(extension, value);
        }

        bool ISelectableExtensiblePropertyDescriptor.IsSelected(object extension)
        {
            return (bool)GetValue(extension);
        }

        void ISelectableExtensiblePropertyDescriptor.SetSelected(object extension, bool value)
        {
            SetValue(extension, value);
        }

        void ISelectableExtensiblePropertyDescriptor.InitSelected(object extension)
        {
            var ext = (ObjectExtension<T>)extension;
            var op = ext.GetSelectorOperator();
            if (op is null) return;

            // A true value is copied into the operator. A false value becomes true only when the
            // operator auto-selects and nothing is selected yet, and SetValue then selects it in
            // the operator too.
            var value = (bool)GetValue(ext);
            if (value)
                op.SetState(ext, value);
            else if (value == false && op.AutoSelectFirstItem && !op.HasSelectedItems)
                SetValue(ext, true);
        }
    }
}
