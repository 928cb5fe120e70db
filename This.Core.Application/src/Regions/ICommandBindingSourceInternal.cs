/*
 * Internal call that returns a list of command bindings.
 */
using System.Collections.Generic;
using System.Windows.Input;

namespace This.Regions
{
    internal interface ICommandBindingSourceInternal
    {
        List<CommandBinding> GetAllCommandBindings();
    }
}
