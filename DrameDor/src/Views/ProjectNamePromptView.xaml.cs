/*
 * Code-behind for the project name prompt; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DrameDor.Views
{
	public partial class ProjectNamePromptView : UserControl
	{
		public ProjectNamePromptView()
		{
			InitializeComponent();
		}
	}
}
