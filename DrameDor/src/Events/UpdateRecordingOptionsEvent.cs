/*
 * Publish/subscribe event carrying recorder options and a preview flag. The constructor sets
 * ShowPreview to true unless the caller passes false.
 */
using This.Events;

namespace DrameDor.Events
{
    public class UpdateRecordingOptionsEvent : PubSubEvent<UpdateRecordingOptionsEventArgs>
    {
    }

    public class UpdateRecordingOptionsEventArgs
    {
        public UpdateRecordingOptionsEventArgs(SharpPlayer.RecordOptions recordOptions, bool showPreview = true)
        {
            RecordOptions = recordOptions;
            ShowPreview = showPreview;
        }

        public SharpPlayer.RecordOptions RecordOptions { get; set; }
        public bool ShowPreview { get; set; }
    }
}
