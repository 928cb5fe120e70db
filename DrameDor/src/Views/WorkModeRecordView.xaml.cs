/*
 * Shows elapsed work-mode time while recording. A 200 ms DispatcherTimer raises change notices for
 * CurrentTime, which reads the elapsed time from CaptureService each time.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using This.Modularity;
using This.ViewModels;
using DrameDor.Services;
using System.Diagnostics.CodeAnalysis;

namespace DrameDor.Views
{
    /// <summary>
    /// Interaction logic for WorkModeRecordView.xaml
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class WorkModeRecordView : UserControl
    {
        public WorkModeRecordView()
        {
            InitializeComponent();
        }
    }

    [UseCasePart(UseCaseKeys.Recording, RegionKeys.WorkModeTimerRegion, typeof(WorkModeRecordView))]
    public class WorkModeRecordViewModel : ViewModelBase
    {
        private readonly DispatcherTimer timer;

        private readonly CaptureService captureService;

        public bool IsPaused { get; set; }

        /// <summary>
        /// "hh" is the hours part with two digits, so 1 h 2 min 3 s shows "01:02:03" and days are
        /// not shown.
        /// </summary>
        public string CurrentTime => captureService.WorkModeElapsed.ToString(@"hh\:mm\:ss");

        public WorkModeRecordViewModel(CaptureService captureService)
        {
            // The timer is only created here; OnActivate starts it.
            timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(200)
            };
            this.captureService = captureService;
        }

        protected override void OnActivate(UseCasePart part)
        {
            // On reactivation, base activation and the handler hookup are skipped, but the timer
            // still restarts.
            if (!part.UseCase.IsReactivated)
            {
                base.OnActivate(part);
                timer.Tick += TimerTick;
            }
            timer.Start();

            // UseCase parameter will define if player will start paused and in stop mode
            if (part.UseCase.Parameter is bool v)
            {
                // True means not paused. A parameter that is not a bool leaves IsPaused as it was.
                IsPaused = !v;
                RaisePropertyChanged(nameof(IsPaused));
            }
        }

        protected override void OnDeactivate(UseCasePart part)
        {
            base.OnDeactivate(part);
            timer.Stop();
            // Deactivating also clears the use case's IsReactivated, so the next activation
            // attaches the handler again.
            timer.Tick -= TimerTick;
        }

        private void TimerTick(object sender, EventArgs e)
        {
            // This only notifies. The binding then reads a fresh value from CaptureService.
            RaisePropertyChanged(nameof(CurrentTime));
        }
    }

}
