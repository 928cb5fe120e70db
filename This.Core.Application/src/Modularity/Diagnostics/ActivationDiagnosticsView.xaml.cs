using System.Windows.Controls;
using System.Windows.Markup;

namespace This.Modularity.Diagnostics
{
	/// <summary>
	/// Interaction logic for ActivationDiagnosticsView.xaml
	/// </summary>
	public partial class ActivationDiagnosticsView : UserControl
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ActivationDiagnosticsView"/> class.
		/// </summary>
		public ActivationDiagnosticsView()
		{
			// Loads the XAML markup: the use case and region trees and their options.
			InitializeComponent();
		} 
	}
}
