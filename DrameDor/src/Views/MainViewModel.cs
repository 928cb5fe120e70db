/*
 * View model for the Home use case in the shell region. It subscribes to KeyDownEvent on
 * activation, and only when App.DeploymentName is "Debug" does it react to keys. F5 opens a use
 * case diagnostics window and activates its use case; F1 publishes PollDiagnosticViewModelEvent,
 * which MemoryDiagnosticViewModel instances answer by logging.
 */
using Serilog;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using This.Events;
using This.Modularity;
using This.Modularity.Diagnostics;
using This.ViewModels;
using DrameDor.Controls;
using DrameDor.Events;

namespace DrameDor.Views
{
    [UseCasePart(UseCaseKeys.Home, RegionKeys.ShellRegion, typeof(MainView))]
    public class MainViewModel : ViewModelBase
    {
        private readonly IEventAggregator events;

        public MainViewModel(IEventAggregator eventAggregator)
        {
            events = eventAggregator;
        }

        protected override void OnActivate(UseCasePart part)
        {
            events.GetEvent<KeyDownEvent>().Subscribe(OnKeyDown);
        }

        private void OnKeyDown(System.Windows.Input.Key key)
        {
            if (key == System.Windows.Input.Key.F5 && App.DeploymentName == "Debug")
            {
                var window = new UsecaseDiagnosticsWindow();
                window.Show();
                // The diagnostics window is shown first, and then its diagnostics use case is
                // activated.
                Manager.GetUseCase(ActivationDiagnosticsUseCaseKeys.DiagnosticsWindow).Activate();
            }

            if (key == System.Windows.Input.Key.F1 && App.DeploymentName == "Debug")
            {
                // No payload is needed, because subscribers only log whether they still exist.
                events.GetEvent<PollDiagnosticViewModelEvent>().Publish(null);
            }
        }
    }
}
