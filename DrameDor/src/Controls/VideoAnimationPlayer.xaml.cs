using System;
using System.Windows;
using System.Windows.Controls;

namespace DrameDor.Controls
{
    ///
    /// Interaction logic for VideoAnimationPlayer.xaml
    ///
    /// 
    /// The VideoAnimationPlayer control provides functionality for displaying animated videos within an application.
    /// 
    /// **Dependency Properties:**
    /// 
    ///  -  : A  property that represents the current selected item in animated collections of images or videos.
    /// The VideoUri property is of type Uri and provides the path of the animated source video file.
    /// 
    public partial class VideoAnimationPlayer : UserControl
    {
        /// 
        /// Identifies the  dependency property.
        /// 
        public static readonly DependencyProperty VideoUriProperty =
            DependencyProperty.Register(nameof(VideoUri), typeof(Uri), typeof(VideoAnimationPlayer), new PropertyMetadata(null, VideoUriChanged));
        /// 
        /// current selected item in animated collections of images or videos
        /// 
        public Uri VideoUri
        {
            get { return (Uri)GetValue(VideoUriProperty); }
            set { SetValue(VideoUriProperty, value); }
        }
        public VideoAnimationPlayer()
        {
            InitializeComponent();
        }
        /// 
        /// Gets the media element that plays the animation video.
        /// 
        public MediaElement Element => AnimationVideo;

        /// <summary>
        /// Fires only for a non-null Uri, and writing the same value back raises no further change,
        /// so this does not recurse. Nothing here hands the Uri to the MediaElement.
        /// </summary>
        private static void VideoUriChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is VideoAnimationPlayer p && e.NewValue is Uri uri)
            {
                p.VideoUri = uri;
            }
        }
    }
}
