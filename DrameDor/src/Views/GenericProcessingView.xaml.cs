using System.Windows.Controls;

namespace DrameDor.Views
{
    /// <summary>
    /// Interaction logic for GenericProcessingView.xaml
    /// </summary>
    public partial class GenericProcessingView : UserControl
    {
        /// <summary>
        /// Busy message shown in the modal popup region.
        /// </summary>
        public GenericProcessingView()
        {
            InitializeComponent();
        }
    }
}
