/*
 * Exposes a mutable List of WPF CommandBinding objects, so callers may add bindings.
 */
using System.Collections.Generic;
using System.Windows.Input;

namespace This.Regions
{
    public interface ICommandBindingSource
    {
        List<CommandBinding> CommandBindings { get; }
    }
}
