/*
 * Internal contract that exposes only a read-only string Name.
 */
namespace This.Data
{
    internal interface IOverrideExtensiblePropertyDescriptor
    {
        string Name { get; }
    }
}
