/*
 * Two descriptor forms: one builds extensions of a custom subclass C through its parameterless
 * constructor followed by Construct, and the other describes a component type chosen at runtime,
 * with object as T.
 */
using This.Internal;

namespace This.Data
{
    public class ObjectExtensionDescriptor<T, C> : ObjectExtensionDescriptor<T>
        where C : ObjectExtension<T>, new()
    {
        internal override ObjectExtension<T> CreateObjectExtension(T origin, ObjectExtensionCollection collection)
        {
            Guard.ThrowArgumentNullException(origin);

            var objectExtension = new C();
            objectExtension.Construct(this, origin);

            // With a null collection the extension is returned detached.
            if (collection != null)
                objectExtension.Collection = collection;

            return objectExtension;
        }
    }

    public class ObjectExtensionDescriptor : ObjectExtensionDescriptor<object>
    {
        public ObjectExtensionDescriptor(System.Type componentType) : base(componentType) { }
    }
}
