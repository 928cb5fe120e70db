using System.Windows.Controls;

namespace DrameDor.Views
{
    /// <summary>
    /// Interaction logic for VideoSectionsTimelineView.xaml
    /// </summary>
    public partial class VideoSectionsTimelineView : UserControl
    {
        public VideoSectionsTimelineView()
        {
            // Loads the XAML layout; named elements are null until this runs.
            InitializeComponent();
        }
    }
}
