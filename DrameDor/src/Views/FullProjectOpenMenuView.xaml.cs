/*
 * Code-behind for the full project open menu, a WPF user control; its only code is a constructor
 * that calls InitializeComponent to build the element tree declared in the matching XAML.
 */
using MainDBEntities.Models;
using MaterialDesignThemes.Wpf;
using This.Events;
using This.Modularity;
using This.ViewModels;
using DrameDor.Events;
using DrameDor.Services;
using DrameDor.Services.DispatcherInterface;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using System.Dynamic;
using System.Windows.Media.Effects;
using DrameDor.Models;
using Serilog;

namespace DrameDor.Views
{
	/// <summary>
	/// Interaction logic for FullProjectOpenMenuView.xaml
	/// </summary>
	public partial class FullProjectOpenMenuView : UserControl
	{
		public FullProjectOpenMenuView()
		{
			InitializeComponent();
		}
	}
}
