/*
 * Diagnostics entry for a UseCasePart; the constructor accepts only UseCasePart, so the cast
 * cannot fail.
 */
namespace This.Modularity.Diagnostics
{
  public class ActivationUseCasePartDiagnostics : ActivationItemDiagnostics
  {
    public UseCasePart UseCasePart => (UseCasePart)this.Source;

    public ActivationUseCasePartDiagnostics(UseCasePart source, string description)
      : base(source, description)
    {
    }
  }
}
