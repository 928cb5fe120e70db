/*
 * Code-behind for the merchandise webcam view that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace DrameDor.Views
{
	public partial class MerchandiseWebcamView : UserControl
  {
    public MerchandiseWebcamView()
    {
      InitializeComponent();
    }
  }
}
