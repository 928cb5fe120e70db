using System.Windows.Controls;

namespace DrameDor.Views
{
    /// <summary>
    /// Interaction logic for ProjectTimelineView.xaml
    /// </summary>
    public partial class ProjectTimelineView : UserControl
    {
        /// <summary>
        /// All behaviour lives in ProjectTimelineViewModel.
        /// </summary>
        public ProjectTimelineView()
        {
            InitializeComponent();
        }
    }
}
