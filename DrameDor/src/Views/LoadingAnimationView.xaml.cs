/*
 * Hosts the loading animation video and rewinds it to one millisecond each time playback ends, so
 * the same clip can run again.
 */
using System.Windows;
using System.Windows.Controls;

namespace DrameDor.Views
{
    /// <summary>
    /// Interaction logic for LoadingAnimationView.xaml
    /// </summary>
    public partial class LoadingAnimationView : UserControl
    {
        public LoadingAnimationView()
        {
            InitializeComponent();
            MainAnimationVideo.MediaEnded += VideoEnded;
        }

        private void VideoEnded(object sender, RoutedEventArgs e)
        {
            MainAnimationVideo.Position = System.TimeSpan.FromMilliseconds(1);
        }
    }
}
