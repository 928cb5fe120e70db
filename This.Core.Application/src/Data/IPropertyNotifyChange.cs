/*
 * Internal callback receiving the item, property name, and new and old values.
 */
namespace This.Data
{
    internal interface IPropertyNotifyChange
    {
        void Notify(object item, string propertyName, object valueNew, object valueOld);
    }
}
