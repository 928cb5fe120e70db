/*
 * Defines notification kinds and the data a notification carries: icon, short and detail text,
 * brushes, an optional exception and a spinner flag.
 */
using MaterialDesignThemes.Wpf;
using System;
using System.Windows.Media;

namespace DrameDor.Models
{
    public enum NotificationType
    {
        Success,
        Failure,
        Problem,
        Info,
        /// <summary>
        /// A long task is running; shown with the progress spinner.
        /// </summary>
        Wait
    }

    public partial class Notification
    {
        public Exception Exception { get; set; }
        public PackIconKind Icon { get; set; }
        public string ShortContent { get; set; }
        public string DetailContent { get; set; }
        public Guid DialogBoxId { get; set; }
        public bool ProgressSpinner { get; set; }
        public Brush ForegroundBrush { get; set; }
        public Brush BackgroundBrush { get; set; }
        /// <summary>
        /// Has a private setter and is set only by Refresh, so it stays the default DateTime until
        /// Refresh is called.
        /// </summary>
        public DateTime NotificationTime { get; private set; }
        public Notification()
        {
            // Each new instance starts with this same fixed identifier. The setter is public, so
            // callers can replace it.
            DialogBoxId = new Guid("{B67B8E2D-20B2-46DE-BACE-B3A3FF8A08F0}");
        }

        /// <summary>
        /// Stamps the current local time and returns the same instance, so it can be chained, e.g.
        /// passing notification.Refresh() directly to Notify.
        /// </summary>
        public Notification Refresh()
        {
            this.NotificationTime = DateTime.Now;
            return this;
        }
    }
}
