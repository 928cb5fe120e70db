using System.Windows.Controls;

namespace DrameDor.Views
{
    /// <summary>
    /// Interaction logic for WebcamView.xaml
    /// </summary>
    public partial class WebcamView : UserControl
    {
        /// <summary>
        /// This view has no code-behind logic beyond loading its XAML.
        /// </summary>
        public WebcamView()
        {
            InitializeComponent();
        }
    }
}
