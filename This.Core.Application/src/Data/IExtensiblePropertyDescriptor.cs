/*
 * Gives a descriptor's property name.
 */
namespace This.Data
{
	public interface IExtensiblePropertyDescriptor
	{
		string Name { get; }
	}
}
