/*
 * Code-behind for the feedback popup, a WPF user control whose constructor only builds its XAML
 * layout; FeedbackViewModel names this view as its own.
 */
using System.Windows.Controls;
using This.Events;
using This.Modularity;
using This.ViewModels;
using DrameDor.Events;
using DrameDor.Services;
using DrameDor.Services.DispatcherInterface;
using Serilog;
using SharedFunctions;
using System.Net.Mail;
using DrameDor.Models;
using Newtonsoft.Json;
using This.Logging;
using DrameDor.Utils;
using System.Windows;

namespace DrameDor.Views
{
	/// <summary>
	/// Interaction logic for FeedbackView.xaml
	/// </summary>
	public partial class FeedbackView : UserControl
	{
		public FeedbackView()
		{
			InitializeComponent();
		}
	}
}
