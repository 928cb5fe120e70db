using System.Collections.ObjectModel;
using System.ComponentModel;
using System;
using DrameDor.Models;

namespace DrameDor.Services
{
    public interface INotificationService
    {
        ObservableCollection<Notification> GetCurrentNotifications();
        /// <summary>
        /// Raised so bindings refresh when the notification list changes.
        /// </summary>
        event PropertyChangedEventHandler PropertyChanged;

        Notification Notify(Notification notification);

        /// <summary>
        /// Builds a notification from text, with an empty detail and no spinner by default.
        /// </summary>
        Notification Notify(
            string shortText,
            NotificationType type,
            string detailText = "",
            Exception exception = null,
            bool progressSpinner = false);

        /// <summary>
        /// Used to renew the timestamp of a notification that is already shown, so it is not added
        /// again.
        /// </summary>
        void RenewNotification(Notification notification);

        /// <summary>
        /// Removes a notification from the notification service
        /// and its visibility within the notification display
        /// </summary>
        void RemoveNotification(Notification notification);
    }
}
