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

            // The view model lays the sections out over this view's width, and the handles move or
            // resize the selected section.
            SizeChanged += (s, e) => { if (DataContext is VideoSectionsTimelineViewModel vm) vm.DisplaySpace = e.NewSize.Width; };
            LeftHandleGrid.DragDelta += (s, e) => (DataContext as VideoSectionsTimelineViewModel)?.LeftHandleMouseMove.Execute(e);
            RightHandleGrid.DragDelta += (s, e) => (DataContext as VideoSectionsTimelineViewModel)?.RightHandleMouseMove.Execute(e);
            MiddleHandleGrid.DragDelta += (s, e) => (DataContext as VideoSectionsTimelineViewModel)?.MiddleHandleMouseMove.Execute(e);
        }
    }
}
