/*
 * Drives the loading animation that is shown during both login and logout. The video path is built
 * from the directory of the running assembly. Each activation subscribes to the logged-in event,
 * which turns the main animation on, and to the loading event, whose value sets
 * IsLoadingSomething.
 */
using System;
using System.IO;
using System.Reflection;
using This.Events;
using This.Modularity;
using This.ViewModels;
using DrameDor.Events;
using DrameDor.Services.DispatcherInterface;

namespace DrameDor.Views
{
    [UseCasePart(UseCaseKeys.Login, RegionKeys.LoadingAnimationRegion, typeof(LoadingAnimationView))]
    [UseCasePart(UseCaseKeys.LogOut, RegionKeys.LoadingAnimationRegion, typeof(LoadingAnimationView))]
    public class LoadingAnimationViewModel : ViewModelBase
    {
        private readonly IEventAggregator events;
        private readonly IDispatcherWrapper dispatcher;

        private bool showMainAnimation;

        public Uri MainAnimationVideo { get; set; }

        public LoadingAnimationViewModel(IEventAggregator eventAggregator, IDispatcherWrapper dispatcher)
        {
            events = eventAggregator;
            this.dispatcher = dispatcher;
            // This starts true so the loading state shows before any loading event arrives.
            IsLoadingSomething = true;
            MainAnimationVideo = new Uri(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Resources/fossilanim5.m4v"));
        }

        protected override void OnActivate(UseCasePart part)
        {
            base.OnActivate(part);

            events.GetEvent<LoggedInEvent>().Subscribe(b => ShowMainAnimation = true);
            events.GetEvent<IsLoadingEvent>().Subscribe(b => IsLoadingSomething = b);
        }

        public bool ShowMainAnimation
        {
            get { return showMainAnimation; }
            set
            {
                // The change check runs on the calling thread, but the field update and the
                // notification are marshalled through the dispatcher, so event handlers running on
                // other threads can set this property.
                if (value != showMainAnimation)
                    dispatcher.Invoke(() =>
                    {
                        showMainAnimation = value;
                        RaisePropertyChanged(nameof(ShowMainAnimation));
                    });
            }
        }

        private bool isLoadingSomething;
        public bool IsLoadingSomething
        {
            get { return isLoadingSomething; }
            set { isLoadingSomething = value; RaisePropertyChanged(nameof(IsLoadingSomething)); }
        }
    }
}
