/*
 * Bindable model of a video section timed in milliseconds. The start and end setters flag the
 * section as changed when the value differs and notify both the number and its formatted string.
 * Reset restores the times captured at construction, ToVideoSection copies the current values into
 * a new database entity, and equality and hashing rest only on the section id.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DrameDor.Utils;

namespace DrameDor.Models
{
    /// <summary>
    /// Wrapper for VideoSection MainDBEntities and other UI specific things. 
    /// </summary>
    public class VideoSectionUIModel
        : INotifyPropertyChanged
    {
        private int endTime;
        /// <summary>
        /// The originals are fixed at construction and are what Reset returns to; the parameterless
        /// constructor leaves them and both times at 0.
        /// </summary>
        private readonly int originalEndTime;
        private int startTime;
        private string title;
        private readonly int originalStartTime;

        public Guid SessionId { get; set; }
        public Guid VideoSectionId { get; set; }
        public bool HasChanged { get; private set; }
        public bool IsChunkHighlight { get; set; }
        public bool IsRedact { get; set; }
        public bool IsExternalHighlight { get; set; }

        public string StartTimeString => TimeSpan.FromMilliseconds(StartTime).ToShortStringWithFrames();
        public string EndTimeString => TimeSpan.FromMilliseconds(EndTime).ToShortStringWithFrames();
        public event PropertyChangedEventHandler PropertyChanged;

        public VideoSectionUIModel()
        {
        }
        public VideoSectionUIModel(MainDBEntities.Models.VideoSection section)
            : this(section.VideoSectionId, section.StartTime, section.EndTime, section.SessionId, section.Title, false, false)
        {
        }

        public VideoSectionUIModel(Guid sectionId, int startTime, int endTime, Guid sessionId, string title, bool isChunkHighlight,
            bool isRedact = false)
        {
            this.startTime = startTime;
            this.originalStartTime = startTime;
            this.endTime = endTime;
            this.originalEndTime = endTime;
            this.SessionId = sessionId;
            this.title = title;
            this.VideoSectionId = sectionId;
            this.IsChunkHighlight = isChunkHighlight;
            this.IsRedact = isRedact;
            // A section that is neither a redaction nor a chunk highlight counts as an external
            // highlight. The entity constructor passes false for both, so those sections start
            // external.
            this.IsExternalHighlight = !(isRedact || isChunkHighlight);
        }

        public int StartTime
        {
            get => startTime;
            set
            {
                // HasChanged only turns on here. Setting 1000 to 2000 and then back to 1000 still
                // leaves it true, so only Reset clears it.
                if (value != startTime)
                {
                    this.HasChanged = true;
                }

                startTime = value;
                RaisePropertyChanged();
                // The formatted string is computed from the field, so its binding must be told to
                // refresh along with StartTime.
                this.RaisePropertyChanged("StartTimeString");
            }
        }
        public int EndTime
        {
            get => endTime;
            set
            {
                if (value != endTime)
                {
                    this.HasChanged = true;
                }

                endTime = value;
                RaisePropertyChanged();
                this.RaisePropertyChanged("EndTimeString");
            }
        }
        public string Title
        {
            get => title;
            set
            {
                title = value;
                RaisePropertyChanged();
            }
        }

        public void Reset()
        {
            // Going through the setters raises notifications and may set HasChanged, which is why
            // the flag is cleared last.
            this.StartTime = this.originalStartTime;
            this.EndTime = this.originalEndTime;
            this.HasChanged = false;

        }
        private void RaisePropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public override bool Equals(object obj)
        {
            // Two models with the same id but different times compare equal, so collections treat
            // an edited copy as the same section.
            return obj is VideoSectionUIModel section && this.VideoSectionId.Equals(section.VideoSectionId);
        }

        public override int GetHashCode()
        {
            return this.VideoSectionId.GetHashCode();
        }

        internal MainDBEntities.Models.VideoSection ToVideoSection()
        {
            // Only the title, the ids and the current times are copied; the flags, HasChanged and
            // the original times are dropped.
            return new MainDBEntities.Models.VideoSection
            {
                Title = this.Title,
                SessionId = this.SessionId,
                VideoSectionId = this.VideoSectionId,
                StartTime = this.StartTime,
                EndTime = this.EndTime
            };
        }
    }
}
