namespace DrameDor.Views
{
    /// <summary>
    /// Interaction logic for MerchandiseView.xaml
    /// </summary>
    public partial class MerchandiseView : System.Windows.Controls.UserControl
    {
        public MerchandiseView()
        {
            InitializeComponent();
        }
    }
}
