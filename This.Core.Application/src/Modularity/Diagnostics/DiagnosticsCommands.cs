/*
 * Shared routed commands for the diagnostics UI, each created once in the static constructor with
 * a display text and a name. Being routed, they do nothing themselves; a CommandBinding on an
 * element along the route must handle them.
 */
using System.Windows.Input;

namespace This.Modularity.Diagnostics
{
  public static class DiagnosticsCommands
  {
    static DiagnosticsCommands()
    {
      Activate = new RoutedUICommand("Activate", "Activate", typeof(DiagnosticsCommands));
      Deactivate = new RoutedUICommand("Deactivate", "Deactivate", typeof(DiagnosticsCommands));
      CopyToClipboard = new RoutedUICommand("Copy To Clipboard", "CopyToClipboard", typeof(DiagnosticsCommands));
      RunGarbageCollector = new RoutedUICommand("Run GarbageCollector", "RunGarbageCollector", typeof(DiagnosticsCommands));
      // The owner type here is ActivationDiagnosticsViewModel, not DiagnosticsCommands.
      ExpandDetails = new RoutedUICommand("ExpandDetails", "ExpandDetails", typeof(ActivationDiagnosticsViewModel));
    }

    public static ICommand Activate { get; private set; }
    public static ICommand Deactivate { get; private set; }
    public static ICommand CopyToClipboard { get; private set; }
    public static ICommand RunGarbageCollector { get; private set; }
    public static RoutedUICommand ExpandDetails { get; private set; }
  }
}
