/*
 * Window whose content comes entirely from its XAML.
 */
using System.Windows;

namespace DrameDor.Controls;

public partial class UsecaseDiagnosticsWindow : Window
{
    public UsecaseDiagnosticsWindow()
    {
        InitializeComponent();
    }
}
