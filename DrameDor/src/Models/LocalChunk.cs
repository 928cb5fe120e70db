using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Timers;
using MainDBEntities.Models;
using SharedFunctions;
using DrameDor.Services;
using This.ServiceLocation;

namespace DrameDor.Models
{
	/// <summary>
	/// Local view of a service Chunk plus its file on disk; equality and hashing go by ChunkId
	/// only, so two wrappers of the same chunk compare equal.
	/// </summary>
	public class LocalChunk : IEquatable<LocalChunk>, ISyncObject
	{
		public LocalChunk()
		{
		}

		/// <summary>
		/// Sync is enabled last, so setting fields here never triggers a save.
		/// </summary>
		public LocalChunk(Chunk chunk, string localFilePath, bool fileExists = false)
		{
			Chunk = chunk;
			LocalFilePath = localFilePath;
			localFileExists = fileExists;

			EnableSync();
		}

		public LocalChunk(string filePath, Guid sessionId, int segmentIndex, int chunkIndex, bool isHighlight, TimeSpan duration, 
			double undercrankRatio, string title, bool fileExists, ChunkTypeEnum chunkType)
		{
			LocalFilePath = filePath;
			localFileExists = fileExists;
			// A new ChunkId is generated, so each call makes a distinct chunk even with identical
			// arguments.
			Chunk = new Chunk
			{
				ChunkId = Guid.NewGuid(),
				SessionId = sessionId,
				SegmentIndex = segmentIndex,
				ChunkIndex = chunkIndex,
				IsHighlight = isHighlight,
				Duration = (int)duration.TotalMilliseconds,
				UndercrankRatio = undercrankRatio,
				Title = title,
				ChunkType = (int)chunkType
			};

			EnableSync();
		}

		/// <summary>
		/// Fires when the local file has been downloaded and is now available to read
		/// Make sure to use async void when subscribing to this
		/// </summary>
		public event EventHandler FileDownloadCompleted;

		/// <summary>
		/// Highlights always count as 0. Otherwise duration times ratio less 53000 ms, floored at
		/// 0; e.g. 60000 ms at ratio 1.0 gives 7000, and 40000 ms gives 0.
		/// </summary>
		public int ResearchDuration => Math.Max(0, (int)(Chunk.IsHighlight ? 0 : (Chunk.Duration.GetValueOrDefault() * Chunk.UndercrankRatio) - 25000 - 25000 - 3000));

		public bool LocalFileExists
		{
			get => localFileExists;
			// Setting true starts the duration read and raises FileDownloadCompleted; setting
			// false raises nothing.
			set
			{
				localFileExists = value;

				if (localFileExists)
				{
					OnDownloadCompleted(new EventArgs())
						.ContinueWith(ex => { throw new InvalidOperationException("LocalFileExists was set but the file was not found"); },
							TaskContinuationOptions.OnlyOnFaulted);
				}
			}
		}
		public Chunk Chunk { get; set; }


		/// <summary>
		/// Used by VideoPage to display title and sync the change to the service
		/// </summary>
		public string DisplayTitle
		{
			get => Chunk.Title;
			set
			{
				Chunk.Title = value;
				if (isSyncEnabled)
				{
					ServiceLocator.Current.GetInstance<IContentService>().Save(this);
				}
			}
		}
		/// <summary>
		/// VideoBio files don't have a chunk type or a file on disc
		/// </summary>
		public bool IsVideoBio { get; set; }

		/// <summary>
		/// Whether COntentService is trying to download the file
		/// </summary>
		public bool LocalFileRequested { get; set; }

		public string LocalFilePath { get; set; }
		private double proportionalSize = 1;
		public double ProportionalSize => proportionalSize;

		private bool localFileExists;
		private bool isSyncEnabled;

		/// <summary>
		/// Reads the duration from the file only when it is missing or 0, before subscribers are
		/// told the file is ready.
		/// </summary>
		protected virtual async Task OnDownloadCompleted(EventArgs e)
		{
			if (Chunk.Duration == null || Chunk.Duration == 0)
			{
				Chunk.Duration = (int)(await VideoUtils.GetVideoDuration(LocalFilePath)).TotalMilliseconds;
			}
			FileDownloadCompleted?.Invoke(this, e);
		}
		/// <summary>
		/// Share of the given total; e.g. 30000 ms against 120000 gives 0.25. A null Chunk.Duration
		/// gives NaN.
		/// </summary>
		public void InitSize(int duration)
		{
			proportionalSize = (double)Chunk.Duration / duration;
		}

		public void EnableSync()
		{
			isSyncEnabled = true;
		}

		public bool Equals([AllowNull] LocalChunk other)
		{
			return Chunk.ChunkId == other?.Chunk?.ChunkId;
		}

		public override bool Equals(object obj) => Equals(obj as LocalChunk);
		public override int GetHashCode() => Chunk.ChunkId.GetHashCode();
	}
}
