/*
 * Names which kind of screen region is meant, with Unset as the zero default.
 */
namespace DrameDor
{
    public enum ScreenRegionEnum
    {
        Unset,
        CropRegion,
        FocusRegion
    }
}
