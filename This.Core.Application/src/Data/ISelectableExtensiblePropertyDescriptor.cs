/*
 * Internal contract to read, set and initialise a selected flag per extension object.
 */
namespace This.Data
{
    internal interface ISelectableExtensiblePropertyDescriptor
    {
        bool IsSelected(object extension);
        void SetSelected(object extension, bool value);
        void InitSelected(object extension);
    }
}
