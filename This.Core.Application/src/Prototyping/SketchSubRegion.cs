/*
 * Holds a region key fixed at construction; null is accepted here.
 */
namespace This.Prototyping
{
    public class SketchSubRegion
    {
        public object RegionKey { get; private set; }

        public SketchSubRegion(object regionKey)
        {
            RegionKey = regionKey;
        }
    }
}
