/*
 * Receives RegionChanged notifications carrying the affected Region.
 */
namespace This.Regions
{
    public interface IRegionManagerEventHandler
    {
        void RegionChanged(Region region);
    }
}
