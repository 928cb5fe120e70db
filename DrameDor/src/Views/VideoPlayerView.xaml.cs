namespace DrameDor.Views
{
    /// <summary>
    /// Interaction logic for VideoPlayerView.xaml
    /// </summary>
    public partial class VideoPlayerView
    {
        /// <summary>
        /// Builds the player view from its XAML.
        /// </summary>
        public VideoPlayerView()
        {
            InitializeComponent();
        }
    }
}
