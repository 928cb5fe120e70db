/*
 * Extension of UseCase through ObjectExtension; declares no members beyond an empty constructor.
 */
using This.Data;

namespace This.Modularity.Diagnostics
{
  public class UIDiagnosticsUseCase : ObjectExtension<UseCase>
  {
    public UIDiagnosticsUseCase()
    {

    }
  }
}
