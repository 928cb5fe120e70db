using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using This.Events;
using DrameDor.Events;

namespace DrameDor.UIStateMachine
{
    /// <summary>
    /// Holds the states of a button bar and moves between them by transition key; every change of
    /// state is announced with UIStateChangedEvent, carrying the manager.
    /// </summary>
    public class UIStateManager
    {
        private readonly IEventAggregator events;
        private Dictionary<string, UIState> states = new Dictionary<string, UIState>();
        private string initialKey;
        private bool isTransitioning;

        public UIStateManager(IEventAggregator eventAggregator)
        {
            events = eventAggregator;
        }

        public UIState CurrentState { get; private set; }

        /// <summary>
        /// Replaces any states held and enters the initial one.
        /// </summary>
        public void Initialise(UIState[] states, string initialKey)
        {
            this.states = states.ToDictionary(s => s.Key);
            this.initialKey = initialKey;
            Reset();
        }

        /// <summary>
        /// Back to the initial state without running any transition's action.
        /// </summary>
        public void Reset()
        {
            isTransitioning = false;
            Enter(initialKey);
        }

        /// <summary>
        /// False for a key the current state has no enabled transition for, and while a blocking
        /// transition's action runs.
        /// </summary>
        public bool CanTransition(string key) =>
            !isTransitioning && CurrentState != null && CurrentState.Transitions.Any(t => t.Key == key && t.IsEnabled());

        /// <summary>
        /// Runs the transition's action, then enters its target state.
        /// </summary>
        public async Task Transition(string key)
        {
            if (!CanTransition(key))
            {
                throw new InvalidOperationException($"No transition {key} from state {CurrentState}");
            }
            var transition = CurrentState.Transitions.First(t => t.Key == key);
            isTransitioning = transition.IsBlocking;
            try
            {
                await transition.Action();
            }
            finally
            {
                isTransitioning = false;
            }
            Enter(transition.TargetKey);
        }

        /// <summary>
        /// Polls the condition until it holds (true) or the timeout passes (false).
        /// </summary>
        public static async Task<bool> WaitForCondition(Func<bool> condition, int timeoutMs, int pollMs = 100)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds >= timeoutMs)
                {
                    return false;
                }
                await Task.Delay(pollMs);
            }
            return true;
        }

        private void Enter(string key)
        {
            CurrentState = key != null && states.TryGetValue(key, out var state) ? state : null;
            events.GetEvent<UIStateChangedEvent>().Publish(this);
        }
    }

    public class UIState
    {
        public UIState(string key, params UIStateTransition[] transitions)
        {
            Key = key;
            Transitions = transitions;
        }

        public string Key { get; }

        public IReadOnlyList<UIStateTransition> Transitions { get; }

        public override string ToString() => Key;
    }

    public class UIStateTransition
    {
        private readonly Func<bool> isEnabled;

        /// <param name="isBlocking">While the action runs no other transition may start, so a second
        /// click or a timer cannot run the same step twice.</param>
        /// <param name="isEnabled">Null means always enabled.</param>
        public UIStateTransition(string key, Func<Task> action, string targetKey, string tooltip, bool isBlocking = true, Func<bool> isEnabled = null)
        {
            Key = key;
            Action = action;
            TargetKey = targetKey;
            Tooltip = tooltip;
            IsBlocking = isBlocking;
            this.isEnabled = isEnabled;
        }

        public string Key { get; }

        public Func<Task> Action { get; }

        public string TargetKey { get; }

        public string Tooltip { get; }

        public bool IsBlocking { get; }

        public bool IsEnabled() => isEnabled?.Invoke() ?? true;
    }
}
