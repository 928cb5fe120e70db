/*
 * Class-level, repeatable attribute naming region keys. Unlike SketchSubRegion, its constructor
 * rejects a null key.
 */
using System;
using This.Internal;

namespace This.Prototyping
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = true)]
    public class SketchSubRegionAttribute : Attribute
    {
        public object RegionKey { get; set; }

        public SketchSubRegionAttribute(object regionKey)
        {
            Guard.ThrowArgumentNullException(regionKey, "regionKey");
            RegionKey = regionKey;
        }
    }
}
