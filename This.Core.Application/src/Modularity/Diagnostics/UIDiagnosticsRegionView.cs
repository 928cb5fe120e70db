/*
 * Extension of RegionView through ObjectExtension; declares no members beyond an empty
 * constructor.
 */
using This.Data;
using This.Regions;

namespace This.Modularity.Diagnostics
{
  public class UIDiagnosticsRegionView : ObjectExtension<RegionView>
  {
    public UIDiagnosticsRegionView()
    {

    }
  }
}
