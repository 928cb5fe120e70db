using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace DrameDor.Controls;

/// 
/// A WPF custom control for displaying a timeline of images.
/// 
/// 
/// This control extends the  class to present a timeline-style representation
/// of a collection of images. The control maintains an observable collection of images, enabling real-time updates.
/// 
/// 
/// XAML Usage:
/// 
/// 
/// <local:TimelineControl Images="{Binding TimelineImages}" />
/// 
/// 
/// Properties:
/// 
///  -  Images: A collection of  items.
/// 
/// 
public class TimelineControl : ContentControl
{
    ///
    /// Identifies the  dependency property.
    /// 
    public static readonly DependencyProperty ImagesProperty =
        DependencyProperty.Register("Images",
                                    typeof(ObservableCollection<System.Windows.Media.Imaging.BitmapImage>),
                                    typeof(TimelineControl),
                                    new PropertyMetadata(new ObservableCollection<BitmapImage>()));

    ///
    /// Gets or sets the collection of images displayed in the timeline.
    /// 
    public ObservableCollection<System.Windows.Media.Imaging.BitmapImage> Images
    {
        get { return (ObservableCollection<System.Windows.Media.Imaging.BitmapImage>)GetValue(ImagesProperty); }
        set { SetValue(ImagesProperty, value); }
    }

    static TimelineControl()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(TimelineControl), new FrameworkPropertyMetadata(typeof(TimelineControl)));
    }

    /// 
    /// Initializes a new instance of the  class.
    /// 
    public TimelineControl()
    {
    }
}
