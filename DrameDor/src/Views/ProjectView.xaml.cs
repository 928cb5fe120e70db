/*
 * Code-behind for the project view that loads its XAML and opens hyperlinks routed to
 * Hyperlink_RequestNavigate.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Navigation;

namespace DrameDor.Views
{
    /// <summary>
    /// Interaction logic for ProjectView.xaml
    /// </summary>
    public partial class ProjectView : UserControl
    {
        public void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute makes the operating system open the URI with its default handler
            // instead of running it as a program.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }

        public ProjectView()
        {
            InitializeComponent();
        }

        private void ProportionalScrollViewer_Scroll(object sender, ScrollEventArgs e)
        {

        }
    }
}
