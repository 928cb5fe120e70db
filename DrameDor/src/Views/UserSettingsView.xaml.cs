namespace DrameDor.Views
{
    using This.Modularity;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for UserSettingsView.xaml.
    /// </summary>
    public partial class UserSettingsView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UserSettingsView"/> class.
        /// </summary>
        public UserSettingsView()
        {
            // All panel hiding in this view is done by XAML triggers, so no code-behind is needed.
            this.InitializeComponent();
        }
    }
}
