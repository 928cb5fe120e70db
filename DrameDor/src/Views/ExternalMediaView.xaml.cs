using System.Windows;
using System.Windows.Controls;
using DrameDor.Controls.Behaviours;

namespace DrameDor.Views
{
    /// <summary>
    /// Interaction logic for ExternalMediaView.xaml
    /// </summary>
    public partial class ExternalMediaView : UserControl
    {
        /// <summary>
        /// Layout for uploading external media: a drop area, a title box and the confirm buttons.
        /// </summary>
        public ExternalMediaView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Hands files dropped on the drop area to the view model.
        /// </summary>
        private void DragArea_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
            {
                (DataContext as IFileDropTarget)?.OnFilesDropped(files);
            }
        }
    }
}
