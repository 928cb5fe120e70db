using System.Windows.Controls;

namespace DrameDor.Views
{
    /// <summary>
    /// Interaction logic for BannerView.xaml
    /// </summary>
    public partial class BannerView : UserControl
    {
        /// <summary>
        /// View for the mode banner that shows the current edit mode and a Back button.
        /// </summary>
        public BannerView()
        {
            InitializeComponent();
        }
    }
}
