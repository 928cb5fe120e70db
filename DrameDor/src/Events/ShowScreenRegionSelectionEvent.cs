/*
 * Publish/subscribe event whose payload names a screen region and carries two flags, Show and
 * reset. The constructor sets all three, though they stay publicly settable.
 */
using System;
using This.Events;

namespace DrameDor.Events
{
    public class ShowScreenRegionSelectionEvent : PubSubEvent<ShowScreenRegionSelectionEventArgs>
    {
    }

    public class ShowScreenRegionSelectionEventArgs : EventArgs
    {
        public ScreenRegionEnum AreaId { get; set; }
        public bool Show { get; set; }
        public bool reset { get; set; }

        public ShowScreenRegionSelectionEventArgs(ScreenRegionEnum areaId, bool show, bool reset)
        {
            AreaId = areaId;
            Show = show;
            this.reset = reset;
        }
    }
}
