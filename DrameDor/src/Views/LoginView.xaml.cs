using System.Windows.Controls;

namespace DrameDor.Views
{
    /// <summary>
    /// Interaction logic for LoginView.xaml
    /// </summary>
    public partial class LoginView : UserControl
    {
        /// <summary>
        /// Sign-in view.
        /// </summary>
        public LoginView()
        {
            InitializeComponent();
        }
    }
}
