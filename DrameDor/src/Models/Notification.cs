/*
 * A notification that hides itself. The constructor picks a display time from the type and starts
 * a background countdown. When it ends, the countdown clears UIIsShowing and then, 3 seconds
 * later, IsShowing, raising PropertyChanged at each step. RestartHideTimer cancels the running
 * countdown and starts a fresh one, which keeps the notification visible for a full period again.
 * Property changes are raised from a thread-pool thread, not the UI thread.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace DrameDor.Models
{
	public partial class Notification : System.ComponentModel.INotifyPropertyChanged, IDisposable
	{
		private bool isShowing;
		private bool uiIsShowing;
		private bool hasProgress;
		private readonly TimeSpan duration = TimeSpan.FromSeconds(15);
		private CancellationTokenSource cancelSource;
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		public NotificationType Type { get; }
		public string ShortText { get; }
		public string DetailText { get; }
		public bool HasError { get; }
		public Exception Error { get; }
		public DateTime TimeStamp { get; set; }
		public ICommand UpdateCommand { get; set; }

		public Notification(NotificationType type, string shortText, string detailText = "", Exception error = null, bool progressSpinner = false)
		{
			Type = type;
			ShortText = shortText;
			DetailText = detailText;
			Error = error;
			HasError = Error != null;
			HasProgress = progressSpinner;

			TimeStamp = DateTime.Now;

			IsShowing = true;
			UIIsShowing = true;

			cancelSource = new CancellationTokenSource();

			// Types not listed here keep the 15 second default from the field initializer.
			switch (Type)
			{
				case NotificationType.Success:
					duration = TimeSpan.FromSeconds(15);
					break;

				case NotificationType.Failure:
					duration = TimeSpan.FromSeconds(30);
					break;

				case NotificationType.Problem:
					duration = TimeSpan.FromSeconds(20);
					break;

				case NotificationType.Info:
					duration = TimeSpan.FromSeconds(15);
					break;
			}

			RestartHideTimer();
		}

		public bool IsShowing
		{
			get => isShowing;
			set
			{
				isShowing = value;
				// Setting IsShowing also overwrites the UI flag but raises a change only for
				// IsShowing, so UIIsShowing bindings are not told about it here.
				uiIsShowing = value;
				RaisePropertyChanged("IsShowing");
			}
		}

		public bool HasProgress
		{
			get => hasProgress;
			set
			{
				hasProgress = value;
				RaisePropertyChanged("HasProgress");
			}
		}

		public bool UIIsShowing
		{
			get => uiIsShowing;
			set
			{
				uiIsShowing = value;
				RaisePropertyChanged("UIIsShowing");
			}
		}


		public void RestartHideTimer()
		{
			// Must not be called after Dispose: Cancel on the disposed source throws
			// ObjectDisposedException. The replaced source is cancelled but not disposed.
			cancelSource.Cancel();
			cancelSource = new CancellationTokenSource();
			ThreadPool.QueueUserWorkItem(async t => await CancellableTimerRestart(cancelSource.Token));
		}
		private async Task CancellableTimerRestart(CancellationToken token)
		{
			try
			{
				// For example, a Failure notification stays fully visible for 30 s. It clears
				// UIIsShowing at 30 s and IsShowing at 33 s, unless it is restarted first.
				IsShowing = true;
				UIIsShowing = true;
				await Task.Delay(duration, token);
				if (token.IsCancellationRequested)
				{
					return;
				}

				UIIsShowing = false;
				await Task.Delay(3000, token);
				if (token.IsCancellationRequested)
				{
					return;
				}

				IsShowing = false;
			}
			catch (TaskCanceledException) { }
		}

		private void RaisePropertyChanged([CallerMemberName] string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
		}

		#region IDisposable Support
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Only the current source is disposed; a countdown already running is not
				// cancelled by this.
				cancelSource.Dispose();
			}
		}
		#endregion
	}
}
