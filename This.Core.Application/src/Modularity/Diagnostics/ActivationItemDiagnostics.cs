/*
 * Pairs a UseCaseObject with a description text; both are set only by the constructor.
 */
namespace This.Modularity.Diagnostics
{
  public class ActivationItemDiagnostics
  {
    public UseCaseObject Source { get; private set; }

    public string Description { get; private set; }

    public ActivationItemDiagnostics(UseCaseObject source, string description)
    {
      this.Source = source;
      this.Description = description;
    }
  }
}
