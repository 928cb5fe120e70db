/*
 * Shows one Notification by copying its short text into NotificationText and choosing which status
 * icon is visible. Setting the Notification property triggers OnNotificationChanged, which passes
 * the new value to RefreshIcons and then sets the text. A null notification leaves every icon
 * collapsed and the text null.
 */
using System.Windows;
using System.Windows.Controls;
using DrameDor.Models;

namespace DrameDor.Controls;
///
/// Interaction logic for NotificationControl.xaml
/// 
public partial class NotificationControl : UserControl
{
    /// <summary>
    /// The change callback runs for each new value, including null, and updates the icons and text
    /// from that value.
    /// </summary>
    public static readonly DependencyProperty NotificationProperty =
        DependencyProperty.Register("Notification", typeof(Notification), typeof(NotificationControl), new PropertyMetadata(null, OnNotificationChanged));
    public NotificationControl()
    {
        InitializeComponent();
    }
    public Notification Notification
    {
        get { return (Notification)GetValue(NotificationProperty); }
        set { SetValue(NotificationProperty, value); }
    }
    private static void OnNotificationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is NotificationControl nc)
        {
            var n = e.NewValue as Notification;
            nc.RefreshIcons(n);
            nc.NotificationText.Text = n?.ShortText;
        }
    }
    public void RefreshIcons(Notification notification)
    {
        // The progress icon is independent of Type, so it can be visible alongside one type icon.
        ProgressIcon.Visibility = notification?.HasProgress == true ? Visibility.Visible : Visibility.Collapsed;
        SuccessIcon.Visibility = Visibility.Collapsed;
        FailureIcon.Visibility = Visibility.Collapsed;
        ProblemIcon.Visibility = Visibility.Collapsed;
        InfoIcon.Visibility = Visibility.Collapsed;
        // Each type icon was collapsed first, so at most one ends up visible; a null notification
        // or an unlisted type leaves all of them hidden.
        switch (notification?.Type)
        {
            case NotificationType.Success:
                SuccessIcon.Visibility = Visibility.Visible;
                break;
            case NotificationType.Failure:
                FailureIcon.Visibility = Visibility.Visible;
                break;
            case NotificationType.Problem:
                ProblemIcon.Visibility = Visibility.Visible;
                break;
            case NotificationType.Info:
                InfoIcon.Visibility = Visibility.Visible;
                break;
        }
    }
}
