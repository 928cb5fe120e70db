/*
 * Presents a Session to the UI. It fills in the poster path and the highlight count when the
 * supplied tasks finish, raising PropertyChanged for each.
 */
using MainDBEntities.Models;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using DrameDor.Events;
using DrameDor.Services;
using DrameDor.Utils;
using This.Events;
using This.Internal;
using This.ServiceLocation;

namespace DrameDor.Models
{
	public class SessionUIWrapper : INotifyPropertyChanged, ISyncObject
	{
		private string poster;
		private bool isSyncEnabled;

		public event PropertyChangedEventHandler PropertyChanged;

		public Session Session { get; set; }
		public int ResearchDuration { get; set; }
		public int Highlights { get; set; }

		public SessionUIWrapper(Session session, Task<string> poster, Task<int> highlightsCountTask)
		{
			Session = session;
			// Seconds are converted to milliseconds, so 90 becomes 90000.
			ResearchDuration = session.OriginalResearchDurationSeconds * 1000;
			// A failed or cancelled poster task leaves the path unset.
			poster.ContinueWith(t =>
			{
				if (t.IsCompletedSuccessfully)
				{
					this.poster = t.Result;
					RaisePropertyChanged("Poster");
				}
			});
			// The continuation runs on a thread-pool thread, so the Highlights change is raised
			// off the UI thread.
			highlightsCountTask.ContinueWith(t =>
			{
				Highlights = t.Result;
				RaisePropertyChanged("Highlights");
			});
			EnableSync();

		}

		public string Title
		{
			get => Session.Title;
			set
			{
				// Blank or unchanged titles are ignored, so they cause no save and no
				// notification.
				if (!string.IsNullOrWhiteSpace(value) && value != Session.Title)
				{
					Session.Title = value;
					RaisePropertyChanged("Title");
					if (isSyncEnabled)
					{
						ServiceLocator.Current.GetInstance<IContentService>().Save(Session);
					}
				}
			}
		}

		/// <summary>
		/// A new bitmap is built from the path on every read.
		/// </summary>
		public BitmapImage Poster => ImageUtils.CreateNonLockingBitmap(poster);

		public void EnableSync()
		{
			isSyncEnabled = true;
		}

		private void RaisePropertyChanged([CallerMemberName]string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
