/*
 * Code-behind for the name prompt view that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace DrameDor.Views
{
	public partial class NameHighlightPromptView : UserControl
  {
    public NameHighlightPromptView()
    {
      InitializeComponent();
    }
  }
}
