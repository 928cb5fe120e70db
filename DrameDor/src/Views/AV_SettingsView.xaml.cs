using System.Windows.Controls;

namespace DrameDor.Views
{
    /// <summary>
    /// Interaction logic for AVSettingsView.xaml
    /// </summary>
    public partial class AVSettingsView : UserControl
    {
        /// <summary>
        /// View for the monitor, webcam, microphone and audio device settings.
        /// </summary>
        public AVSettingsView()
        {
            InitializeComponent();
        }
    }
}
