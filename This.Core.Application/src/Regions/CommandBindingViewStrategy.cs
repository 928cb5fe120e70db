/*
 * Copies the command bindings that a view model exposes onto a WPF view when a use case part is
 * attached, and takes them off again when it is detached. The instance methods cast the view to
 * FrameworkElement and the part's view model to ICommandBindingSource, then pass both to the
 * static overloads. The static overloads do nothing when either cast gives null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using This.Modularity;

namespace This.Regions
{
    /// <summary>
    /// Strategy to add command bindings to the view from view model.
    /// </summary>
    public class CommandBindingViewStrategy : IViewStrategy
    {
        public IEnumerable<IViewStrategyItem> AttachView(Object view, UseCasePart part)
        {
            FrameworkElement view2 = view as FrameworkElement;
            ICommandBindingSource viewModel = part.ViewModel as ICommandBindingSource;
            AttachView(view2, viewModel);
            // Attaching creates no strategy items, so callers get null instead of an empty
            // sequence.
            return null;
        }

        public void DetachView(Object view, UseCasePart part)
        {
            FrameworkElement view2 = view as FrameworkElement;
            ICommandBindingSource viewModel = part.ViewModel as ICommandBindingSource;
            DetachView(view2, viewModel);
        }

        #region Static methods.

        public static void AttachView(FrameworkElement view, ICommandBindingSource viewModel)
        {
            if (view != null && viewModel != null)
            {
                // Removing any of these bindings already on the view before AddRange keeps a
                // repeated attach from leaving the same binding on the view twice.
                foreach (var bind in viewModel.CommandBindings.Where(c => view.CommandBindings.Contains(c)))
                {
                    view.CommandBindings.Remove(bind);
                }

                view.CommandBindings.AddRange(viewModel.CommandBindings);
            }
        }

        public static void DetachView(FrameworkElement view, ICommandBindingSource viewModel)
        {
            if (view != null && viewModel != null)
            {
                // Only bindings that this view model supplies are removed, so bindings the view
                // got from elsewhere stay in place.
                foreach (var bind in viewModel.CommandBindings.Where(c=>view.CommandBindings.Contains(c)))
                {
                    view.CommandBindings.Remove(bind);
                }
            }
        }

        #endregion
    }
}
