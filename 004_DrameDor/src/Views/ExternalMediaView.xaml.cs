using System.Windows.Controls;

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
    }
}
