/*
 * Lets a view model report whether it still exists after deactivation. It answers
 * PollDiagnosticViewModelEvent with a debug log line, and it refuses to be reused after
 * deactivation.
 */
using Serilog;
using This.Events;
using This.Modularity;
using This.ViewModels;
using DrameDor.Events;

namespace DrameDor.Views
{
    public class MemoryDiagnosticViewModel : ViewModelBase
    {
        private readonly IEventAggregator events;
        private readonly ILogger logger;
        /// <summary>
        /// This is a one-way flag: it is set in OnDeactivate and never cleared.
        /// </summary>
        private bool wasDeactivated = false;

        public MemoryDiagnosticViewModel(IEventAggregator eventAggregator, ILogger logger)
        {
            events = eventAggregator;
            this.logger = logger;

            // The subscription is made in the constructor, independent of activation, so a
            // deactivated instance can still respond to the poll.
            events.GetEvent<PollDiagnosticViewModelEvent>().Subscribe(OnIsAliveEvent);
        }

        protected override void OnActivate(UseCasePart part)
        {
            base.OnActivate(part);

            if (wasDeactivated)
            {
                // Reactivating an instance after deactivation throws, which surfaces reuse of a
                // stale view model.
                throw new System.InvalidOperationException("Tried to activate an old viewmodel");
            }
        }

        protected override void OnDeactivate(UseCasePart part)
        {
            base.OnDeactivate(part);

            wasDeactivated = true;
        }

        private void OnIsAliveEvent(object _)
        {
            logger.Debug($"{GetType()} still exists{(wasDeactivated ? ", but was deactivated" : "")}");
        }
    }
}
