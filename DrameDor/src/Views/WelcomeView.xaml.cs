/*
 * Code-behind for the welcome screen and its empty view model, placed in the central region for
 * the WelcomeScreen use case.
 */
using System.Windows;
using System.Windows.Controls;
using This.Modularity;
using This.ViewModels;
using System.Diagnostics.CodeAnalysis;

namespace DrameDor.Views
{
    /// <summary>
    /// Interaction logic for WelcomeView.xaml
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class WelcomeView : UserControl
    {
        public WelcomeView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The handler is empty, so text changes have no effect.
        /// </summary>
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {

        }
    }

    [UseCasePart(UseCaseKeys.WelcomeScreen, RegionKeys.CentralRegion, typeof(WelcomeView))]
    public class WelcomeViewModel : ViewModelBase
    {
        public WelcomeViewModel()
        {

        }
    }
}
