/*
 * Code-behind for the project buttons view that only loads its XAML layout.
 */
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;

namespace DrameDor.Views
{
	public partial class ProjectButtonsView : UserControl
  {
    public ProjectButtonsView()
    {
      InitializeComponent();
    }
  }
}
