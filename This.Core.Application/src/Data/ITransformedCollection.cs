/*
 * Re-synchronises with a source collection and refreshes properties, each shallowly or deeply.
 */
namespace This.Data
{
    public interface ITransformedCollection
    {
        void SyncWithSource();
        void SyncWithSourceDeep();

        void RefreshProperty(string name);
        void RefreshPropertyDeep(string name);
        void RefreshPropertiesDeep();
    }
}
