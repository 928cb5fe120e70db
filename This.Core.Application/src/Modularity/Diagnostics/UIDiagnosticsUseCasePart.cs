/*
 * Extension of UseCasePart through ObjectExtension; declares no members beyond an empty
 * constructor.
 */
using This.Data;

namespace This.Modularity.Diagnostics
{
  public class UIDiagnosticsUseCasePart : ObjectExtension<UseCasePart>
  {
    public UIDiagnosticsUseCasePart()
    {

    }
  }
}
