using This.Modularity;

namespace DrameDor.Views
{
    /// <summary>
    /// Interaction logic for VideoBioPlaybackView.xaml
    /// </summary>
    public partial class VideoBioPlaybackView
    {
        /// <summary>
        /// Builds the playback view from its XAML.
        /// </summary>
        public VideoBioPlaybackView()
        {
            InitializeComponent();
        }
    }
}
