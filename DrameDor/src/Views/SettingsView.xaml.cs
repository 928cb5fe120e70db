using System.Windows;

namespace DrameDor.Views {
    /// <summary>
    /// Interaction logic for SettingsView.xaml
    /// </summary>
    public partial class SettingsView {
        /// <summary>
        /// Code-behind for the settings page; logic lives in SettingsViewModel.
        /// </summary>
        public SettingsView() {
            InitializeComponent();
        }
    }
}
