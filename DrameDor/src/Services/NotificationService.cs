/*
 * Keeps an observable list of notifications for display and logs each notification when it is
 * added. Every change to the list runs inside the dispatcher wrapper's Invoke, while callers such
 * as the network buffer workers call in from their own threads.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Serilog;
using DrameDor.Models;

namespace DrameDor.Services
{
    public class NotificationService : INotifyPropertyChanged, INotificationService
    {
        private readonly DispatcherInterface.IDispatcherWrapper dispatcher;
        private readonly ILogger logger;

        /// <summary>
        /// The same instance is returned by GetCurrentNotifications; it is only changed inside
        /// dispatcher.Invoke.
        /// </summary>
        private ObservableCollection<Notification> notifications;
        public event PropertyChangedEventHandler PropertyChanged;

        private void SetNotifications(ObservableCollection<Notification> value)
        {
            notifications = value;
        }

        public NotificationService(
            DispatcherInterface.IDispatcherWrapper dispatcher,
            ILogger logger)
        {
            this.dispatcher = dispatcher;
            this.logger = logger;
            SetNotifications(new ObservableCollection<Notification>());
        }

        public ObservableCollection<Notification> GetCurrentNotifications()
        {
            return notifications;
        }

        /// <summary>
        /// Builds a Notification from the parts and passes it to the other overload.
        /// </summary>
        public Notification Notify(string shortText, NotificationType type, string detailText = "", Exception exception = null, bool progressSpinner = false)
        {
            return Notify(new Notification(type, shortText, detailText, exception, progressSpinner));
        }


        /// <summary>
        /// Logs at error level with the exception when Error is set, otherwise at information
        /// level, then appends to the list and returns the same instance.
        /// </summary>
        public Notification Notify(Notification notification)
        {
            if (notification.Error != null)
            {
                logger.Error(notification.Error, notification.ShortText + "; " + notification.DetailText + "; " + notification.Error.Message);
            }
            else
            {
                logger.Information("Notification: " + notification.ShortText + " " + notification.DetailText);
            }
            dispatcher.Invoke(() =>
            {
                GetCurrentNotifications().Add(notification);
            });
            return notification;
        }

        /// <summary>
        /// A notification not yet in the list is added through Notify, and so logged, while one
        /// already present has its hide timer restarted and is removed and re-added, moving it to
        /// the end of the list.
        /// </summary>
        public void RenewNotification(Notification notification)
        {
            notification.TimeStamp = DateTime.Now;
            if (!GetCurrentNotifications().Contains(notification))
                Notify(notification);
            else
            {
                notification.RestartHideTimer();
                dispatcher.Invoke(() =>
                {
                    GetCurrentNotifications().Remove(notification);
                    GetCurrentNotifications().Add(notification);
                });
            }
        }

        public void RemoveNotification(Notification notification)
        {
            dispatcher.Invoke(() =>
            {
                GetCurrentNotifications().Remove(notification);
            });
        }

        protected void RaisePropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

    }
}
