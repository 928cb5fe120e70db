/*
 * Shared base for record-button view models: a UIStateManager whose transitions are triggered by
 * button command parameters, event subscriptions that are released on deactivation, and a
 * talk-time countdown. StartTimer and StopTimer drive a 100 ms DispatcherTimer whose ticks update
 * TalkTimer. When the configured limit is reached, the countdown publishes
 * TalkModeTimerElapsedEvent, which the subscribed handler turns into a StopHighlight transition.
 * Subclasses supply the states through InitStates.
 */
using This.Events;
using This.Modularity;
using This.ViewModels;
using DrameDor.Configuration;
using DrameDor.Events;
using DrameDor.Services;
using DrameDor.UIStateMachine;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using Serilog;
using SharpPlayer;

namespace DrameDor.Views
{
    public abstract class RecordButtonsViewModelBase : ViewModelBase
    {
        private DateTime startedTime;
        private bool canMinimise;
        private bool countDownRunning;
        private readonly DispatcherTimer timer;
        /// <summary>
        /// Countdown length, compared with whole elapsed seconds; the config default of 0 turns the
        /// countdown text off.
        /// </summary>
        protected int talkLimit;

        protected readonly IEventAggregator events;
        private readonly CaptureService capture;
        protected readonly IConfigService config;
        protected readonly ILogger logger;
        protected List<SubscriptionToken> subscriptionTokens;
        /// <summary>
        /// Disposes each token in the list before the base deactivation runs.
        /// </summary>
        protected override void OnDeactivate(UseCasePart part)
        {
            subscriptionTokens.ForEach(s => s.Dispose());
            base.OnDeactivate(part);
        }

        public bool CanMinimise
        {
            get => canMinimise;
            set
            {
                canMinimise = value;
                RaisePropertyChanged(() => CanMinimise);
            }
        }

        public bool CountDownRunning
        {
            get => countDownRunning;
            set
            {
                countDownRunning = value;
                RaisePropertyChanged("CountDownRunning");
            }
        }

        /// <summary>
        /// The timer is created stopped, and the talk limit is read only once here.
        /// </summary>
        public RecordButtonsViewModelBase(IEventAggregator eventAggregator, UIStateManager stateManager, CaptureService captureService, IConfigService configService, ILogger logger)
        {
            events = eventAggregator;
            StateManager = stateManager;
            capture = captureService;
            config = configService;
            this.logger = logger;

            ButtonClicked = new SimpleCommand(OnButtonClicked);
            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(100);
            timer.Tick += (_, _) => TimerTick();
            talkLimit = config.Get(ConfigKeys.TalkTimeLimit, 0);
        }

        #region Overrides of ViewModelBase

        /// <summary>
        /// Marks the recorder Ready and resets the state machine before subscribing.
        /// WebCamStatusChangedEvent keeps capture.RecorderState current, and the wait conditions in
        /// the derived transitions poll that value.
        /// </summary>
        protected override void OnActivate(UseCasePart part)
        {
            capture.RecorderState = RecorderStateEnum.Ready;
            StateManager.Reset();
            base.OnActivate(part);
            subscriptionTokens = new List<SubscriptionToken>
            {
                events.GetEvent<TalkModeTimerElapsedEvent>().Subscribe(OnWebcamStop),
                events.GetEvent<UIStateChangedEvent>().Subscribe(StateChanged),
                events.GetEvent<WebCamStatusChangedEvent>().Subscribe(s => { capture.RecorderState = s; })
            };
        }

        public UIStateManager StateManager { get; }

        public ICommand ButtonClicked { get; }

        public UIState CurrentState => StateManager.CurrentState;

        private void OnWebcamStop(object a)
        {
            if (StateManager.CanTransition("StopHighlight"))
            {
                a = StateManager.Transition("StopHighlight").ContinueWith(ex => logger.Error(ex.Exception,ex.Exception.Message),TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        private void StateChanged(UIStateManager manager)
        {
            if (manager == StateManager)
            {
                RaisePropertyChanged("CurrentState");
            }
        }

        /// <summary>
        /// The command parameter is a transition key. Non-string parameters, or keys not allowed
        /// from the current state, are logged and ignored; transition faults are logged.
        /// </summary>
        private void OnButtonClicked(object arg)
        {
            if (arg is string state && StateManager.CanTransition(state))
            {
                StateManager.Transition(state).ContinueWith(ex => logger.Error(ex.Exception,ex.Exception.Message),TaskContinuationOptions.OnlyOnFaulted);
            }
            else
            {
                logger.Warning($"Ignored button click with argument {arg}, current state is {StateManager.CurrentState}");
            }
        }

        /// <summary>
        /// Default table with a single Initial state and no transitions.
        /// </summary>
        protected virtual UIState[] InitStates()
        {
            var states = new List<UIState>
            {
                new ("Initial")
            };

            return states.ToArray();
        }
        #endregion Overrides of ViewModelBase

        protected void StartTimer()
        {
            startedTime = DateTime.UtcNow;
            timer.Start();
            CountDownRunning = true;
        }

        protected void StopTimer()
        {
            timer.Stop();
            CountDownRunning = false;
        }

        /// <summary>
        /// With no limit, no start time or no running countdown the text is cleared. Otherwise it
        /// shows the whole seconds left, formatted with invariant "n0" group separators.
        /// </summary>
        protected virtual void TimerTick()
        {
            if (talkLimit == 0 || startedTime == default || !CountDownRunning)
            {
                TalkTimer = "";
            }
            else
            {
                var elapsed = (int)(DateTime.UtcNow - startedTime).TotalSeconds;
                // For example, with talkLimit 60, 45 elapsed seconds shows "15", while 61 seconds
                // calls TimerFinished and shows "0" through Math.Max.
                if (elapsed >= talkLimit)
                {
                    TimerFinished();
                }
                TalkTimer = Math.Max(talkLimit - elapsed, 0).ToString("n0", System.Globalization.CultureInfo.InvariantCulture);
            }
            RaisePropertyChanged(nameof(TalkTimer));
        }

        /// <summary>
        /// CountDownRunning is checked and cleared, so the elapsed event is published only once
        /// even if another tick arrives before the timer stops.
        /// </summary>
        protected virtual void TimerFinished()
        {
            if (CountDownRunning)
            {
                events.GetEvent<TalkModeTimerElapsedEvent>().Publish(null);
                CountDownRunning = false;
                StopTimer();
            }
        }

        public string TalkTimer { get; protected set; }
    }
}
