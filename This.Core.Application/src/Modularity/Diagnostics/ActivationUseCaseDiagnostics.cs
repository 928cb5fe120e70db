/*
 * Diagnostics entry for a UseCase; the constructor only accepts UseCase, so the UseCase cast
 * cannot fail.
 */
namespace This.Modularity.Diagnostics
{
  public class ActivationUseCaseDiagnostics : ActivationItemDiagnostics
  {
    public UseCase UseCase => (UseCase)this.Source;

    public ActivationUseCaseDiagnostics(UseCase source, string description)
      : base(source, description)
    {
    }
  }
}
