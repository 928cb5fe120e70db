/*
 * Code-behind for the project menu control. Its constructor only loads the control's XAML-defined
 * content, and it adds no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using Serilog;
using DrameDor.Services;
using static DrameDor.Models.PublishStatusEnum;

namespace DrameDor.Views
{
    /// <summary>
    /// Interaction logic for ProjectMenuView.xaml
    /// </summary>
    public partial class ProjectMenuView : UserControl
    {
        public ProjectMenuView()
        {
            InitializeComponent();
        }
    }
}
